using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The pilot's two balances, wherever they are shown (HUD pill, ID card, the deck's header),
    /// and the wallet dialog every one of them opens: both balances at full length, and the way
    /// to the premium shop and its exchange. Root is a pointer-transparent layer that holds the
    /// dialog while it is open.
    /// </summary>
    public class Wallet
    {
        public readonly VisualElement Root;
        public bool IsOpen => dialog != null;

        private readonly GameSession session;
        private readonly SelbevanApp app;
        private VisualElement dialog;
        private Label moneyFigure;
        private Label premiumFigure;

        public Wallet(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = Ui.Layer("layer");
            session.PlayerStateChanged += Refresh;
            // The dialog does not outlive the game it reports on.
            session.PhaseChanged += () =>
            {
                if (session.Phase != SessionPhase.Playing && session.Phase != SessionPhase.Reconnecting) Close();
            };
        }

        /// <summary>
        /// Figures for a balance that counts up and down in place: tabular digits, so a rolling
        /// number does not jitter sideways. Takes the grouped text, e.g. I18n.Number(money).
        /// </summary>
        public static string Figures(string grouped) => "<mspace=0.6em>" + grouped + "</mspace>";

        /// <summary>
        /// One balance as a button to the wallet: the currency's token at the given size and an
        /// empty figure, handed out for the caller to fill (through <see cref="Figures"/>).
        /// </summary>
        public Button Amount(Currency currency, float size, out Label figure, params string[] classes)
        {
            var button = new Button(() => Open(currency));
            button.RemoveFromClassList("unity-button");
            button.RemoveFromClassList("unity-text-element");
            Ui.Cls(button, "wallet-amount", "row", "no-shrink");
            Ui.Cls(button, classes);
            button.tooltip = PriceUi.Name(currency);
            var icon = Ui.In(K.CurrencyIcon(currency, size), button);
            icon.style.marginRight = Mathf.Round(size * 0.3f);
            figure = Ui.In(K.Text("", "wallet-amount__figure", "nowrap"), button);
            figure.style.color = PriceUi.Tint(currency);
            // The amount often sits on a pill that opens something else on a click; the wallet
            // click ends here.
            button.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            return button;
        }

        /// <summary>Opens the dialog, the tapped currency's row lit.</summary>
        public void Open(Currency currency)
        {
            Close();
            dialog = Ui.In(K.Dialog(I18n.T("ui.wallet.title"), out var body, out var footer, Close, 380f), Root);
            moneyFigure = Line(body, Currency.Money, currency == Currency.Money);
            premiumFigure = Line(body, Currency.Premium, currency == Currency.Premium);

            Ui.In(Ui.Cls(K.Button(I18n.T("ui.wallet.premium"), () => Go("trade.premium"), K.Tone.Primary, K.Size.M,
                K.CurrencyIconName(Currency.Premium)), "mr-8"), footer);
            Ui.In(K.Button(I18n.T("hud.close"), Close, K.Tone.Secondary), footer);
            Refresh();
            // Held fire inputs are let go while the dialog has the pointer.
            session.ReleaseAllFiring();
        }

        public void Close()
        {
            if (dialog == null) return;
            dialog.RemoveFromHierarchy();
            dialog = null;
            moneyFigure = premiumFigure = null;
        }

        private void Go(string page)
        {
            Close();
            app.Shell.Open(page);
        }

        private static Label Line(VisualElement body, Currency currency, bool lit)
        {
            var row = Ui.In(K.Box("d-row", "mb-8"), body);
            row.EnableInClassList("d-row--on", lit);
            Ui.In(Ui.Cls(K.CurrencyIcon(currency, 24f), "mr-12"), row);
            Ui.In(K.Text(PriceUi.Name(currency), "t-14", "grow"), row);
            var figure = Ui.In(K.Text("", "t-20", "t-medium", "nowrap"), row);
            figure.style.color = PriceUi.Tint(currency);
            return figure;
        }

        private void Refresh()
        {
            if (dialog == null) return;
            var player = session.Player;
            moneyFigure.text = Figures(I18n.Number(PriceUi.Balance(player, Currency.Money)));
            premiumFigure.text = Figures(I18n.Number(PriceUi.Balance(player, Currency.Premium)));
        }
    }
}
