/*
 * A WinForms control that draws a circular vector diagram and can add a name/value table beneath
 * it. Each Axis holds display vectors and keeps a ScaledVector at the same index for each of them.
 * Adding a vector may raise the axis maximum. PrintToGraphics measures space for the axis labels
 * and derives a radius from it. It then draws the grid and maps every vector of every axis to a
 * point around the center. Next it moves overlapping labels downward, and finally draws the arrows
 * and labels. The table is drawn last, and only when asked for.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Obtarel.Collections;
using Obtarel.WinForms.Extensions;

namespace Obtarel.WinForms.Controls
{
	public class VectorDiagram : Control
	{
		#region public Class Table

		#region public Class TableCell

		/// <summary>
		/// Immutable name/value pair. Empty is one shared instance with both strings empty.
		/// </summary>
		public class TableCell
		{
			private readonly string _name;
			private readonly string _value;

			private static TableCell _empty = new TableCell(string.Empty, string.Empty);

			public static TableCell Empty
			{
				get { return _empty; }
			}

			public string Name
			{
				get { return _name; }
			}

			public string Value
			{
				get { return _value; }
			}

			public TableCell(string name, string value)
			{
				this._name = name;
				this._value = value;
			}
		}

		#endregion

		#region public Class TableRow

		public class TableRow : Collection<TableCell>
		{
			public TableRow() : base()
			{
			}
		}

		#endregion

		#region public Class Table

		public class Table : Collection<TableRow>
		{
			public int NumberOrRows
			{
				get { return Count; }
			}

			/// <summary>
			/// Rows may have different lengths. This returns the length of the longest row, or 0
			/// for a table with no rows.
			/// </summary>
			public int NumberOfCols
			{
				get
				{
					int max = 0;

					foreach (TableRow tableRow in this)
					{
						if (tableRow.Count > max)
							max = tableRow.Count;
					}

					return max;
				}
			}

			public Table() : base()
			{
			}
		}

		#endregion

		#endregion

		#region public Axis class

		/// <summary>
		/// Keeps _scaledVectorsList aligned by index with its own items. Each override changes both
		/// lists at the same index, so ScaledVectors[i] wraps this[i].
		/// </summary>
		public class Axis : Collection<IDisplayVector>
		{
			private VectorDiagram _parent;
			private double _min;
			/// <summary>
			/// Starts at double.MinValue so that the first inserted vector sets the value. Max
			/// reports 1 for as long as this stays at or below 0.
			/// </summary>
			private double _max = double.MinValue;
			private string _textFormat = "0.0";

			#region AxisCollection class

			/// <summary>
			/// Sets the owning diagram on every axis that is inserted or assigned, and clears it on
			/// axes that are removed or cleared.
			/// </summary>
			public class AxisCollection : Collection<Axis>
			{
				private VectorDiagram _parent;

				public AxisCollection(VectorDiagram parent)
				{
					_parent = parent;
				}

				protected override void InsertItem(int index, Axis item)
				{
					item._parent = _parent;
					base.InsertItem(index, item);
				}

				protected override void RemoveItem(int index)
				{
					this[index]._parent = null;
					base.RemoveItem(index);
				}

				protected override void ClearItems()
				{
					foreach (Axis axis in this)
						axis._parent = null;

					base.ClearItems();
				}

				protected override void SetItem(int index, Axis item)
				{
					item._parent = _parent;
					base.SetItem(index, item);
				}
			}

			#endregion

			#region public class ScaledVector class

			public class ScaledVector
			{
				private readonly IDisplayVector _displayVector;
				private PointF _textPosition;
			    /// <summary>
			    /// Measured on the first GetTextRectangle call using the Graphics passed in at that
			    /// time. Later calls reuse this size whatever Graphics they receive.
			    /// </summary>
			    private SizeF? _textSize;
				private PointF _scaledPosition;

				public IDisplayVector DisplayVector
				{
					get { return _displayVector; }
				}


				public PointF TextPosition
				{
					get { return _textPosition; }
					set { _textPosition = value; }
				}

				public RectangleF GetTextRectangle(Graphics g)
				{
				    if (!_textSize.HasValue)
				    {
				        using (Font font = new Font(_displayVector.FontFamily, _displayVector.FontEmSize, _displayVector.FontStyle))
				        {
				            _textSize = g.MeasureString(_displayVector.Text, font);
				        }
				    }

				    return new RectangleF(_textPosition, _textSize.Value);
				}
                

				public PointF ScaledPosition
				{
					get { return _scaledPosition; }
				}

				/// <summary>
				/// Set by GetScaledVectors to Abs / axis.Max. DrawVectors draws no arrow when this
				/// is below 0.05, but the label is still drawn.
				/// </summary>
				public float RelativeLen { get; set; }

				public ScaledVector(IDisplayVector vector)
				{
					this.RelativeLen = 1;
					_displayVector = vector;
				}

			    internal bool IsTextOverlapped(Graphics g, ScaledVector other)
			    {
			        return GetTextRectangle(g).IntersectsWith(other.GetTextRectangle(g));
			    }

			    /// <summary>
			    /// Y grows downward on screen, so each call moves the label two pixels lower, in
			    /// page units.
			    /// </summary>
			    internal void IncreaseTextYOffset(Graphics g, float onePixel)
			    {
			        _textPosition.Y += 2f * onePixel;
			    }

			    /// <summary>
			    /// Puts the label at the vector tip, pushed outward from the center. It goes right
			    /// of the tip when the tip lies right of the center, otherwise left by the text
			    /// width plus 1. Likewise it goes below or above. Example: center (100,100) and tip
			    /// (150,80) give a label starting at x 151 and lying above y 80.
			    /// </summary>
			    internal void MoveTextToDefaultPosition(Graphics g, PointF center)
				{
					float onePixel = g.PageUnit.Get1PixelWidth();
					
					SizeF textSize = GetTextRectangle(g).Size;

					TextPosition = ScaledPosition;

					if (ScaledPosition.X - center.X > 0)
						_textPosition.X += 1 * onePixel;
					else
						_textPosition.X -= (textSize.Width + 1) * onePixel;

					if (ScaledPosition.Y - center.Y > 0)
						_textPosition.Y += 1 * onePixel;
					else
						_textPosition.Y -= (textSize.Height + 1) * onePixel;
				}

				/// <summary>
				/// Maps Real to x and Imag to y. The y value is subtracted because screen Y points
				/// down, so a positive Imag points up. Example: center (100,100), scale 10, Real 3,
				/// Imag 4 gives (130,60). The label is then reset, which discards any earlier
				/// overlap offset.
				/// </summary>
				internal void Rescale(Graphics g, PointF center, double scale)
				{
					_scaledPosition = new PointF(
						center.X + (float) (this.DisplayVector.Real*scale),
						center.Y - (float) (this.DisplayVector.Imag*scale));

					MoveTextToDefaultPosition(g, center);
				}
			}

			#endregion

			protected readonly SyncList<ScaledVector> _scaledVectorsList = new SyncList<ScaledVector>();

			public SyncList<ScaledVector> ScaledVectors
			{
				get { return _scaledVectorsList; }
			}

			public double Min
			{
				get { return _min; }
				set { _min = value; }
			}

			public double Max
			{
				get { return _max <= 0 ? 1 :_max; }
				set { _max = value; }
			}

			public string TextFormat
			{
				get { return _textFormat; }
				set { _textFormat = value; }
			}

			/// <summary>
			/// Rounds the value up to the next step one decade below its leading digit. Example:
			/// 237 gives log10 of 2.37, floored to 2, so the step is 10 and the result is (23 + 1)
			/// * 10 = 240. An exact multiple still rises one step: 50 gives 51. Values below 1 give
			/// 1. The maximum only grows; a non-positive value while _max is non-positive sets it
			/// to 0.
			/// </summary>
			protected void UpdateAxisMax(double vectorAbsValue)
			{
				if (vectorAbsValue <= 0 && _max <= 0)
				{
					_max = 0;
					return;
				}

			    double currentAbsMax;

                if (vectorAbsValue < 1)
                    currentAbsMax = 1;
                else
                {
                    double increment = Math.Pow(10, Math.Floor(Math.Log10(vectorAbsValue))) / 10;

                    currentAbsMax = (Math.Floor(vectorAbsValue / increment) + 1) * increment;
                }

				if (currentAbsMax > _max)
					_max = currentAbsMax;
			}

			/// <summary>
			/// The maximum is updated before the vector is stored in both lists.
			/// </summary>
			protected override void InsertItem(int index, IDisplayVector item)
			{
				UpdateAxisMax(item.Abs);

				_scaledVectorsList.Insert(index, new ScaledVector(item));

				base.InsertItem(index, item);
			}

			/// <summary>
			/// The axis maximum is not recalculated, so removing the largest vector leaves the
			/// scale unchanged.
			/// </summary>
			protected override void RemoveItem(int index)
			{
				_scaledVectorsList.RemoveAt(index);

				base.RemoveItem(index);
			}

			protected override void SetItem(int index, IDisplayVector item)
			{
				UpdateAxisMax(item.Abs);

				_scaledVectorsList[index] = new ScaledVector(item);

				base.SetItem(index, item);
			}

			protected override void ClearItems()
			{
				_scaledVectorsList.Clear();

				base.ClearItems();
			}

			private readonly string _name;

			public string Name
			{
				get { return _name; }
			}

			public Axis(string name)
			{
				_name = name;
			}
		}

        #endregion

        private readonly Table _table = new Table();
		private readonly Axis.AxisCollection _axes;
		private Color _minorGridlinesColor = Color.LightGray;
		private Color _majorGridlinesColor = Color.DarkGray;
		private Color _axisTextColor = Color.DarkGray;
		/// <summary>
		/// Set to true by every invalidation and exposed to subclasses through MustRecalculate.
		/// </summary>
		private bool _mustRecalculate = true;

		public Table VectorTable
		{
			get { return _table; }
		}

		public Collection<Axis> Axes
		{
			get { return _axes; }
		}

		public VectorDiagram()
		{
			_axes = new Axis.AxisCollection(this);

			// The control paints itself, repaints on every resize and draws through a double
			// buffer.
			SetStyle(ControlStyles.UserPaint |
					 ControlStyles.ResizeRedraw |
					 ControlStyles.AllPaintingInWmPaint |
			         ControlStyles.OptimizedDoubleBuffer, true);
		}

        #region Fields (related to Design mode)


	    public Color MinorGridlinesColor
		{
			get { return _minorGridlinesColor; }
			set { _minorGridlinesColor = value; }
		}

		public Color MajorGridlinesColor
		{
			get { return _majorGridlinesColor; }
			set { _majorGridlinesColor = value; }
		}

		public Color AxisTextColor
		{
			get { return _axisTextColor; }
			set { _axisTextColor = value; }
		}

		#endregion

		protected override void OnInvalidated(InvalidateEventArgs e)
		{
			_mustRecalculate = true;
			
			base.OnInvalidated(e);			
		}

		protected bool MustRecalculate
		{
			get { return _mustRecalculate; }
		}

		/// <summary>
		/// The screen view uses the whole client area and never includes the table.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Rectangle boundRect = new Rectangle(new Point(0, 0), Size);
			
			PrintToGraphics(g, boundRect, false);
		}

		/// <summary>
		/// The square that encloses a circle of the given radius around the center, as DrawEllipse
		/// expects.
		/// </summary>
		private RectangleF GetBoundRect(PointF center, float radius)
		{
			return new RectangleF(center.X - radius, center.Y - radius, 2 * radius, 2 * radius);
		}

		/// <summary>
		/// Table space uses the same row step plus a 20-pixel margin as DrawTable. The center moves
		/// up by half of that space. The radius is half of the width left after the axis labels,
		/// limited to half of the remaining height. Example: a 400x300 area with 30x20 label space
		/// and no table gives a height of 256 and a width of 168. The radius is then limited to
		/// 128.
		/// </summary>
		public virtual void PrintToGraphics(Graphics g, RectangleF boundRect, bool printTableAlso)
		{
			g.SmoothingMode = SmoothingMode.HighQuality;
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;

			float onePixel = g.PageUnit.Get1PixelWidth();
			float tableSpace = 0;

			if (printTableAlso)
				tableSpace = this.Font.Size*onePixel*1.9f*_table.Count + 20*onePixel;

			PointF center = new PointF(boundRect.Left + boundRect.Width/2, boundRect.Top + (boundRect.Height - tableSpace)/2);

			SizeF sizeToLeaveForAxisText = GetSpaceToLeaveForAxisText(g, onePixel);

			float newHeight = boundRect.Height - 2*sizeToLeaveForAxisText.Height - tableSpace - 4*onePixel;
			float newWidth = (boundRect.Width - 2*sizeToLeaveForAxisText.Width - 4*onePixel)/2;

			if (newWidth > newHeight/2)
				newWidth = newHeight/2;

			DrawChartGrid(g, ref boundRect, ref center, onePixel, newWidth);

			// With no axes only the empty grid is drawn. The vectors and the table are skipped.
			if (Axes.Count == 0)
				return;

			List<Axis.ScaledVector> scaledVectors = GetScaledVectors(g, ref center, newWidth);

			// Runs after every vector has been rescaled, because rescaling puts each label back at
			// its default position.
			EnsureNoOverlap(g, onePixel, scaledVectors);

			DrawVectors(g, center, onePixel, scaledVectors);

			if (printTableAlso)
				DrawTable(g, boundRect, onePixel);
		}

		/// <summary>
		/// Width is the widest Max label among the axes. Height is the sum of all label heights
		/// plus 2 pixels for each, because each axis stacks its labels above the previous one.
		/// </summary>
		private SizeF GetSpaceToLeaveForAxisText(Graphics g, float onePixel)
		{
			SizeF result = SizeF.Empty;

			foreach (Axis axis in Axes)
			{
				string axisText = axis.Max.ToString(axis.TextFormat);
				SizeF measuredSize = g.MeasureString(axisText, Font);

				if (measuredSize.Width > result.Width)
					result.Width = measuredSize.Width;

				result.Height += measuredSize.Height + 2*onePixel;
			}

			return result;
		}

		/// <summary>
		/// Fills the area white and draws minor circles at 3/4, 1/2 and 1/4 of the radius, each cut
		/// to an int. It also draws crosshairs and the outer major circle.
		/// </summary>
		private void DrawChartGrid(Graphics g, ref RectangleF boundRect, ref PointF center, float onePixel, float radius)
		{
			using (Brush whitebrush = new SolidBrush(Color.White))
				g.FillRectangle(whitebrush, boundRect);

			using (Pen minorGridlinesPen = new Pen(_minorGridlinesColor, onePixel))
			{
				for (int i = 3; i > 0; i--)
					g.DrawEllipse(minorGridlinesPen, GetBoundRect(center, (int) (radius*(i/4.0))));

				g.DrawLine(minorGridlinesPen, center.X, center.Y - radius, center.X, center.Y + radius);
				g.DrawLine(minorGridlinesPen, center.X - radius, center.Y, center.X + radius, center.Y);

				PointF exactCenter = center;
				PointF exactCenterText = center;
			    // The vertical label starts one text height above the center, so it sits above the
			    // horizontal line.
			    exactCenterText.Y -= g.MeasureString("0", Font).ToSize().Height;
                exactCenterText.X += 2 * onePixel;

                using (Brush axisTextBrush = new SolidBrush(_axisTextColor))
                {
                    foreach (Axis axis in Axes)
                    {
                        PointF textPos = exactCenter;
                        PointF textPostText = exactCenterText;
                        double axisMax = axis.Max;

                        // Both positions advance a quarter radius on each pass, but text is drawn
                        // only when i is 4. Each axis therefore labels only its Max, at the outer
                        // ring, on both the horizontal and the vertical line.
                        for (int i = 1; i < 5; i++)
                        {
                            textPos.X += radius / 4 + 0.5f * onePixel;
                            textPostText.Y -= radius / 4 + 0.5f * onePixel;

                            if (i % 4 == 0)
                            {
                                double textValue = axisMax * (i / 4.0);
                                g.DrawString(textValue.ToString(axis.TextFormat), Font, axisTextBrush, textPos);
                                g.DrawString(textValue.ToString(axis.TextFormat), Font, axisTextBrush, textPostText);
                            }
                        }

                        // Moves the label positions of the next axis up by the height of the
                        // format string, so the axes' labels do not collide.
                        exactCenter.Y -= g.MeasureString(axis.TextFormat, Font).ToSize().Height;
                        exactCenterText.Y -= g.MeasureString(axis.TextFormat, Font).ToSize().Height;
                    }
                }

			}

			using (Pen majorGridlines = new Pen(_majorGridlinesColor, onePixel))
				g.DrawEllipse(majorGridlines, GetBoundRect(center, radius));
		}

		/// <summary>
		/// Each axis scales by radius / Max, so a coordinate equal to the axis Max lands on the
		/// outer circle. Vectors from all axes are collected into one list, in axis order.
		/// </summary>
		private List<Axis.ScaledVector> GetScaledVectors(Graphics g, ref PointF center, float radius)
		{
			List<Axis.ScaledVector> scaledVectors = new List<Axis.ScaledVector>();

			foreach (Axis axis in Axes)
			{
				double minAbs = radius/axis.Max;

				foreach (Axis.ScaledVector scaledVector in axis.ScaledVectors)
				{
					scaledVector.Rescale(g, center, minAbs);
					scaledVector.RelativeLen = (float) (scaledVector.DisplayVector.Abs/axis.Max);
					scaledVectors.Add(scaledVector);
				}
			}
			return scaledVectors;
		}

		/// <summary>
		/// Making sure, that no vectors place their text on top of each other.
		/// </summary>
		private static void EnsureNoOverlap(Graphics g, float onePixel, List<Axis.ScaledVector> scaledVectors)
		{
			// Checks each pair i < j in order and moves the later label down until the two no
			// longer overlap. It gives up after 31 moves. A moved label is not checked again
			// against pairs already handled.
			int count = scaledVectors.Count;
			for (int i = 0; i < count; i++)
			{
				Axis.ScaledVector tempSv1 = scaledVectors[i];

				for (int j = i + 1; j < count; j++)
				{
					Axis.ScaledVector tempSv2 = scaledVectors[j];

					int k = 0;
					while (tempSv1.IsTextOverlapped(g, tempSv2))
					{
						tempSv2.IncreaseTextYOffset(g, onePixel);
						k++;

						if (k > 30)
							break;
					}
				}
			}
		}

		private static void DrawVectors(Graphics g, PointF center, float onePixel, List<Axis.ScaledVector> scaledVectors)
		{
			// One arrow cap is shared by every pen and disposed once after all vectors are drawn.
			using (AdjustableArrowCap arrowCap = new AdjustableArrowCap(4, 8))
			{
				foreach (Axis.ScaledVector scaledVector in scaledVectors)
				{
					if (scaledVector.RelativeLen >= 0.05)
					{
						using (Pen pen = new Pen(scaledVector.DisplayVector.Color, scaledVector.DisplayVector.LineWidth*onePixel))
						{
							pen.StartCap = LineCap.Round;
							pen.CustomEndCap = arrowCap;
							g.DrawLine(pen, center, scaledVector.ScaledPosition);
						}
					}

					using (Brush textBrush = new SolidBrush(scaledVector.DisplayVector.Color))
					{
						using (
							Font font = new Font(scaledVector.DisplayVector.FontFamily, scaledVector.DisplayVector.FontEmSize, scaledVector.DisplayVector.FontStyle))
							g.DrawString(scaledVector.DisplayVector.Text, font, textBrush, scaledVector.TextPosition);
					}
				}
			}
		}

		/// <summary>
		/// Returns the table rectangle, or RectangleF.Empty without drawing when there are no rows
		/// or the first row is empty. Because the first row is not empty, maxRowCount is at least 1
		/// and the column division is safe.
		/// </summary>
		private RectangleF DrawTable(Graphics g, RectangleF boundRect, float onePixel)
		{
			if (VectorTable.Count > 0 && VectorTable[0].Count > 0)
			{
				// find max value size
				float maxValueSize = 0;
				int maxRowCount = 0;

				using (Font boldFont = new Font(this.Font, FontStyle.Bold))
				{
					foreach (TableRow tableRow in VectorTable)
					{
						if (tableRow.Count > maxRowCount)
							maxRowCount = tableRow.Count;

						foreach (TableCell cell in tableRow)
						{
							SizeF cellSize = g.MeasureString(cell.Name, boldFont);
							if (cellSize.Width > maxValueSize)
								maxValueSize = cellSize.Width;
						}
					}
				}

				// Only rows with the full number of cells count here, and only the value of their
				// last cell is measured. This value sets the width used to center the table.
				float maxLenghtAfterColumnName = 0;

				foreach (TableRow tableRow in VectorTable)
				{
					if (tableRow.Count >= maxRowCount)
					{
						SizeF cellSize = g.MeasureString(tableRow[maxRowCount - 1].Value, this.Font);
						if (cellSize.Width > maxLenghtAfterColumnName)
							maxLenghtAfterColumnName = cellSize.Width;
					}
				}

				maxValueSize += 3*onePixel;

				int numRows = VectorTable.Count;
				float measuredWidth = boundRect.Width - 20*onePixel;
				// Each column gets measuredWidth / maxRowCount. The content width is all columns
				// but the last, plus the name width and the final value width, and it is centered
				// in boundRect.
				float left = boundRect.Left +
				             (boundRect.Width - (measuredWidth/maxRowCount*(maxRowCount - 1) + maxValueSize + maxLenghtAfterColumnName))/2;
				float rowStep = this.Font.Size*onePixel*1.9f;
				float tableHeight = rowStep*numRows + 20*onePixel;
				float valueheadingOffset = 5*onePixel;

				// Rows end 10 pixels above the bottom. Tables with more than two rows move up 5
				// pixels to make room for the gap added after the second row.
				PointF topLeft = new PointF(left, boundRect.Bottom - numRows*rowStep - 10*onePixel);

				if (VectorTable.Count > 2)
					topLeft.Y -= valueheadingOffset;

				RectangleF tableRect = new RectangleF(topLeft, new SizeF(measuredWidth, tableHeight));

				for (int i = 0; i < VectorTable.Count; i++)
				{
					TableRow tableRow = VectorTable[i];
					for (int k = 0; k < tableRow.Count; k++)
					{
						TableCell tableCell = tableRow[k];
						topLeft.X = left + (measuredWidth/maxRowCount*k);

						using (Brush textBrush = new SolidBrush(this.ForeColor))
						{
							using (Font boldFont = new Font(this.Font, FontStyle.Bold))
								g.DrawString(tableCell.Name, boldFont, textBrush, topLeft);

							// Values start after the widest bold name plus 3 pixels, so the values
							// in each column line up.
							topLeft.X += maxValueSize;
							g.DrawString(tableCell.Value, this.Font, textBrush, topLeft);
						}
					}
					topLeft.Y += rowStep;

					if (i == 1 && VectorTable.Count > 2)
						topLeft.Y += valueheadingOffset;
				}

				return tableRect;
			}
			return RectangleF.Empty;
		}
	}
}
