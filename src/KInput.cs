/*
 * Wraps a UI Toolkit TextField with a hint label and an error label below it, and shows at most
 * one of the two. The hint is shown only if one was given. SetError swaps the hint for the error
 * and back. Small, Multiline, Placeholder and OnSubmit return the same instance, so they can be
 * chained after the constructor.
 */
namespace Selbevan.Client
{
	using System;
	using UnityEngine;
	using UnityEngine.UIElements;

	/// <summary>Text field - <c>k-input</c>, optionally with hint or error below.</summary>
	public class KInput : VisualElement
	{
		public readonly TextField Field;
		private readonly Label hintLabel;
		private readonly Label errorLabel;

		public KInput(string label, bool password, int maxLength, string hint)
		{
			this.Field = new TextField(label);
			this.Field.isPasswordField = password;
			this.Field.maxLength = maxLength;
			this.Field.AddToClassList("k-input");
			this.Add(this.Field);

			this.hintLabel = Ui.In(K.Text(hint ?? "", "k-input__hint"), this);
			Ui.Show(this.hintLabel, !string.IsNullOrEmpty(hint));
			this.errorLabel = Ui.In(K.Text("", "k-input__error"), this);
			Ui.Show(this.errorLabel, false);
		}

		public string Value
		{
			// The field's value may be null, so the getter falls back to an empty string.
			get => this.Field.value ?? "";
			set => this.Field.value = value;
		}

		public KInput Small()
		{
			this.Field.AddToClassList("k-input--s");
			return this;
		}

		public KInput Multiline()
		{
			this.Field.multiline = true;
			this.Field.AddToClassList("k-input--area");
			return this;
		}

		public KInput Placeholder(string text)
		{
			this.Field.textEdition.placeholder = text;
			return this;
		}

		public void SetError(string error)
		{
			var show = !string.IsNullOrEmpty(error);
			this.Field.EnableInClassList("k-input--error", show);
			this.errorLabel.text = error ?? "";
			Ui.Show(this.errorLabel, show);
			// The hint comes back only when the error is cleared and the hint has text, so an
			// input built without a hint keeps it hidden.
			Ui.Show(this.hintLabel, !show && this.hintLabel.text.Length > 0);
		}

		public KInput OnSubmit(Action submit)
		{
			// The callback is registered for the trickle-down phase, so it runs before
			// bubble-phase handlers, and StopPropagation keeps Enter from going further. Each call
			// adds one more callback, so calling it twice runs both.
			this.Field.RegisterCallback<KeyDownEvent>(evt =>
			{
				if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter)
				{
					return;
				}

				if (this.Field.multiline)
				{
					return; // in a text area, Enter is a newline
				}

				evt.StopPropagation();
				submit();
			}, TrickleDown.TrickleDown);
			return this;
		}
	}
}
