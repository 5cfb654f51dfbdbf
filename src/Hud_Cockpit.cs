using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class Hud
    {
        private void BuildCockpit()
        {
            cockpit = Ui.In(Ui.Layer("h-cockpit"), Root);

            // Left: hull.
            VisualElement left = Ui.In(Ui.Layer("h-side", "h-side--l"), cockpit);
            hullNum = Ui.In(K.Text("", "h-side__num"), left);
            hullCap = Ui.In(K.Text(I18n.T("hud.hull"), "h-side__cap"), left);
            // false and true choose the gauge's side: hull left, shield right.
            hullGauge = Ui.In(new ArcGauge(false) { Color = Theme.VitalHull }, cockpit);

            // Weapons: two groups in the tray.
            tray = Ui.In(K.Box("h-tray", "glass"), cockpit);

            // Energy bar, anchored to the tray so it follows it.
            energyLine = Ui.In(Ui.Layer("h-energy"), tray);
            // The fill is a child of the line so its size can follow the energy fraction.
            energyFill = Ui.In(K.Box("h-energy__fill"), energyLine);
            energyCap = Ui.In(K.Text("", "h-energy__cap"), tray);

            (group1Icon, group1Glyph, group1Slots) = BuildGroup("crosshair", "Space", PadButton.RT);
            Ui.In(K.Box("h-tsep"), tray);
            (group2Icon, group2Glyph, group2Slots) = BuildGroup("flame", "Q", PadButton.LT);

            // Ability belongs to neither group: its own control with a ring meter.
            abilitySep = Ui.In(K.Box("h-tsep"), tray);
            abilityOrb = new Button(AbilityClicked);
            abilityOrb.RemoveFromClassList("unity-button");
            Ui.In(Ui.Cls(abilityOrb, "h-orb"), tray);
            Ui.In(K.Icon("zap", 20, Theme.VitalEnergy), abilityOrb);
            // The ring is 56 wide with a 2.5 stroke over a 10% white track, drawn inside the orb
            // button.
            abilityRing = Ui.In(Ui.Cls(new RingMeter(56f) { Color = Theme.VitalEnergy, Thickness = 2.5f,
                Track = new Color(1, 1, 1, .10f) }, "h-orb__ring"), abilityOrb);
            abilityTime = Ui.In(K.Text("", "h-orb__time"), abilityOrb);

            // Right: shield.
            shieldGauge = Ui.In(new ArcGauge(true) { Color = Theme.VitalShield }, cockpit);
            VisualElement right = Ui.In(Ui.Layer("h-side", "h-side--r"), cockpit);
            shieldNum = Ui.In(K.Text("", "h-side__num", "c-shield"), right);
            Ui.In(K.Text(I18n.T("hud.shield"), "h-side__cap"), right);

            // Loadout picker, shown on demand.
            picker = HudMotion.Reveals(Ui.In(K.Box("h-picker", "glass"), Root));
        }
    }
}
