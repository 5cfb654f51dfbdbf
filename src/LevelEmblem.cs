namespace Selbevan.Client
{
	using UnityEngine;
	using UnityEngine.UIElements;

	/// <summary>Hexagon level emblem: the level number inside a hexagon stroked with the rank colour, a PvP rank as little marks below it (star / chevron / pip).</summary>
	public class LevelEmblem : VisualElement
	{
		private readonly Label number;
		private readonly float size;

		public LevelEmblem(float size)
		{
			this.size = size;
			// Neither the emblem nor its number takes pointer events, so taps reach the row
			// underneath.
			this.pickingMode = PickingMode.Ignore;

			this.style.width = size;
			this.style.height = size;
			this.style.flexShrink = 0;
			this.style.alignItems = Align.Center;
			this.style.justifyContent = Justify.Center;

			this.number = new Label { pickingMode = PickingMode.Ignore };
			this.number.AddToClassList("lvl__num");
			// The font scales with the emblem; at a size of 26 it comes to Math.Round(10.92) = 11.
			this.number.style.fontSize = Mathf.Round(size * 0.42f);
			this.Add(this.number);

			this.generateVisualContent += this.Draw;
		}

		/// <summary>A styled number marker in a row - nothing at all for a new player.</summary>
		public static void InRow(VisualElement row, int level, Color edge, float size = 26f)
		{
			// Level zero or below adds nothing to the row, leaving no gap for players without a
			// level.
			if (level <= 0)
			{
				return;
			}

			var marker = new LevelEmblem(size).Set(level, edge);
			marker.style.marginRight = 8;
			row.Add(marker);
		}

		private Color stroke = Theme.Accent;
		private string rankSymbol = "";

		/// <param name="pvpRankSymbol">A mark shape followed by a count from 1 to 4, e.g. <c>star2</c>, <c>chevron1</c> or <c>pip3</c>.</param>
		public LevelEmblem Set(int level, Color edge, string pvpRankSymbol = "")
		{
			var text = level > 0 ? level.ToString() : "";
			// Writes only on change, to avoid relayout when Set is called every frame with the
			// same values.
			if (this.number.text != text)
			{
				this.number.text = text;
			}

			pvpRankSymbol = pvpRankSymbol ?? "";
			// Only the stroke colour and the rank marks are drawn by Draw, so only their change
			// needs a repaint.
			if (this.stroke != edge || this.rankSymbol != pvpRankSymbol)
			{
				this.stroke = edge;
				this.rankSymbol = pvpRankSymbol;
				this.MarkDirtyRepaint();
			}

			return this;
		}

		private void Draw(MeshGenerationContext context)
		{
			var painter = context.painter2D;
			// Pulls the outline inwards by 6% of the size so the stroke stays inside the box; at
			// 26 the radius is 13 - 1.56 = 11.44.
			var radius = this.size / 2f - this.size * 0.06f;
			var center = new Vector2(this.size / 2f, this.size / 2f);

			// hexagon with a point at the top
			painter.BeginPath();
			for (var i = 0; i < 6; i++)
			{
				// Starting at minus 90 degrees puts the first corner straight up; each of the 6
				// steps turns 60 degrees.
				var angle = Mathf.PI / 3f * i - Mathf.PI / 2f;
				var point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
				if (i == 0)
				{
					painter.MoveTo(point);
				}
				else
				{
					painter.LineTo(point);
				}
			}
			painter.ClosePath();
			painter.fillColor = new Color(11f / 255f, 15f / 255f, 23f / 255f, 0.92f);
			painter.Fill();
			painter.strokeColor = this.stroke;
			painter.lineWidth = Mathf.Max(1.5f, this.size * 0.09f);
			painter.lineJoin = LineJoin.Round;
			painter.Stroke();

			// PvP rank: shape name plus a trailing count of 1 to 4 marks, drawn in a row below the emblem
			if (this.rankSymbol.Length < 2 || !char.IsDigit(this.rankSymbol[this.rankSymbol.Length - 1]))
			{
				return;
			}

			// Only the last character is the count, so a symbol like star12 reads as 2 marks of
			// shape star1, which falls through to pips.
			var count = this.rankSymbol[this.rankSymbol.Length - 1] - '0';
			if (count < 1 || count > 4)
			{
				return;
			}

			var shape = this.rankSymbol.Substring(0, this.rankSymbol.Length - 1);
			var markSize = Mathf.Max(4f, this.size * 0.2f);
			// Marks are drawn just below the emblem's own box, so the parent must leave room for
			// them.
			var markY = this.size + 1.5f;
			// Centres the row of marks; with size 26 and 3 marks, markSize is 5.2 and the first
			// mark sits at 13 - 5.2 = 7.8.
			var startX = this.size / 2f - markSize * (count - 1) / 2f;

			painter.fillColor = Theme.Accent;
			painter.strokeColor = Theme.Accent;
			painter.lineWidth = 1.5f;
			for (var mark = 0; mark < count; mark++)
			{
				var markCenter = startX + mark * markSize;
				var half = markSize * 0.42f;
				painter.BeginPath();
				if (shape == "star")
				{
					painter.MoveTo(new Vector2(markCenter, markY - half));
					painter.LineTo(new Vector2(markCenter + half, markY));
					painter.LineTo(new Vector2(markCenter, markY + half));
					painter.LineTo(new Vector2(markCenter - half, markY));
					painter.ClosePath();
					painter.Fill();
				}
				else if (shape == "chevron")
				{
					painter.MoveTo(new Vector2(markCenter - half, markY + half * 0.6f));
					painter.LineTo(new Vector2(markCenter, markY - half * 0.6f));
					painter.LineTo(new Vector2(markCenter + half, markY + half * 0.6f));
					painter.Stroke();
				}
				else
				{
					painter.MoveTo(new Vector2(markCenter, markY - half));
					painter.LineTo(new Vector2(markCenter, markY + half));
					painter.Stroke();
				}
			}
		}
	}
}
