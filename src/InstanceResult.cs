/*
 * Builds the dialog once, hidden, and hooks Open to this session's anomaly-finished event. Open
 * rebuilds the contents from each result. A result that arrives while the dialog is already up
 * replaces what it shows. Update is meant to be called regularly: a logout or termination then
 * closes the report. Close only hides the dialog, so the next result reuses the same elements.
 */
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The close of a timed instance (an anomaly): cleared or timed out, how long it took, the
    /// season points it paid and the loot gathered inside. Opens by itself when the store reports
    /// the close, and stays up across the return flight's welcome until the pilot closes it.
    /// </summary>
    public class InstanceResult
    {
        public readonly VisualElement Root;
        public bool IsOpen { get; private set; }

        private readonly GameSession session;
        private readonly Label title;
        private readonly VisualElement body;

        public InstanceResult(GameSession session, SelbevanApp app)
        {
            this.session = session;

            // The title starts empty. It is found by its class name so that Open can set it for
            // each result.
            Root = K.Dialog("", out body, out var footer, Close, 460f);
            title = Root.Q<Label>(className: "k-dialog__title");
            Ui.In(K.Button(I18n.T("hud.close"), Close), footer);
            Ui.Show(Root, false);

            EventStore.For(session).AnomalyFinished += Open;
        }

        public void Open(EventStore.AnomalyResult result)
        {
            if (result == null) return;

            // A result with no instance name falls back to the generic instance title.
            title.text = result.InstanceName.Length > 0
                ? result.InstanceName
                : I18n.T("ui.instance.title");
            body.Clear();

            var head = Ui.In(K.Box("row", "mb-12"), body);
            head.style.alignItems = Align.Center;
            Ui.In(K.Badge(I18n.T(result.Success ? "ui.instance.cleared" : "ui.instance.timedOut"),
                result.Success ? K.BadgeTone.Success : K.BadgeTone.Warning), head);
            Ui.In(Ui.Cls(K.Text(Ui.Time(result.DurationSeconds), "t-20", "t-light"), "ml-12"), head);

            if (result.SeasonPoints > 0)
                Ui.In(K.KeyValue(I18n.T("ui.instance.seasonPoints"), "+" + I18n.Number(result.SeasonPoints), "c-success"), body);

            Ui.In(K.Section(I18n.T("ui.instance.loot"), result.SeasonPoints <= 0), body);
            // An empty loot list shows a placeholder. The loop below then adds no rows.
            if (result.Loot.Count == 0)
            {
                Ui.In(K.Empty(I18n.T("ui.instance.noLoot")), body);
            }
            foreach (var line in result.Loot)
            {
                var row = Ui.In(K.Box("row", "mb-4"), body);
                row.style.alignItems = Align.Center;
                // Money shows as a price and experience as a plus amount. Any other code shows the
                // item's name and a count, with an icon only for collected resources.
                switch (line.Code)
                {
                    case "money_collected":
                        Ui.In(K.Text(I18n.T("ui.prices.money"), "c-2", "grow"), row);
                        Ui.In(K.Price(line.Amount), row);
                        break;
                    case "experience_from_resources":
                        Ui.In(K.Text(I18n.T("account.experience"), "c-2", "grow"), row);
                        Ui.In(K.Text("+" + I18n.Number(line.Amount), "t-14", "t-medium"), row);
                        break;
                    default:
                        if (line.Code == "resource_collected") K.ResourceIcon(line.ItemId, 20f, row);
                        Ui.In(K.Text(session.NameOf(line.ItemId), "c-2", "grow", "nowrap"), row);
                        Ui.In(K.Text("× " + I18n.Number(line.Amount), "t-14", "t-medium"), row);
                        break;
                }
            }

            // Showing the dialog and releasing all firing happen only on the change from closed to
            // open. A later result updates the contents without repeating either.
            if (!IsOpen)
            {
                IsOpen = true;
                Ui.Show(Root, true);
                session.ReleaseAllFiring();
            }
        }

        public void Update()
        {
            if (!IsOpen) return;
            // Logging out takes the report with it.
            if (session.Phase == SessionPhase.LoggedOut || session.Phase == SessionPhase.Terminated) Close();
        }

        public void Close()
        {
            // The close button and Update can both call this when the dialog is already closed;
            // the guard makes that a no-op.
            if (!IsOpen) return;
            IsOpen = false;
            Ui.Show(Root, false);
        }
    }
}
