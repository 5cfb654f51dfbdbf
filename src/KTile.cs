/*
 * Builds a grid tile from CSS classes: an optional media container, a title label and, when a
 * handler is given, a tap action. Selected and Disabled only toggle modifier classes, and their
 * setters are write-only.
 */
namespace Selbevan.Client
{
	using System;
	using UnityEngine;
	using UnityEngine.UIElements;

	/// <summary>Grid tile - <c>k-tile</c>; with a media slot and an optional click handler.</summary>
	public class KTile : VisualElement
	{
		public readonly VisualElement Media;
		public readonly Label Title;

		public KTile(string title, Action onClick = null, bool media = false)
		{
			this.AddToClassList("k-tile");
			if (onClick != null)
			{
				this.AddToClassList("k-tile--click");
				Ui.OnTap(this, () =>
				{
					// The disabled class is checked at tap time, so setting Disabled blocks clicks
					// without removing the handler.
					if (!this.ClassListContains("k-tile--disabled"))
					{
						onClick();
					}
				});
			}

			if (media)
			{
				// Media stays null when no media slot was requested.
				this.Media = Ui.In(Ui.Cls(new VisualElement(), "k-tile__media"), this);
			}

			this.Title = Ui.In(K.Text(title, "k-tile__title"), this);
		}

		public bool Selected
		{
			set => this.EnableInClassList("k-tile--selected", value);
		}

		public bool Disabled
		{
			set => this.EnableInClassList("k-tile--disabled", value);
		}
	}
}
