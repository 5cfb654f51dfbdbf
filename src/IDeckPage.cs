using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>What the command shell and the nav tree need of a page.</summary>
    public interface IDeckPage
    {
        string Id { get; }
        VisualElement Root { get; }
        /// <summary>Whether the page can be offered at all.</summary>
        bool Available { get; }
        void Show();
        void Refresh();
    }
}
