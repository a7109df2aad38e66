/*
 * Draws a channel's byte history as a polyline with faint guide lines at the top, middle and
 * bottom. OnRender sizes an open path figure to one segment per pixel of width, capped at the
 * history length minus one. It then draws the figure and has refreshValues place the points;
 * refreshValues can later be called alone to move them. Values are clamped to the history's
 * minimum and maximum, with the minimum at the bottom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace sACNominator.Controls
{
	/// <summary>
	/// Draws a graph of a channel's value history.
	/// </summary>
	public class HistoryControl
		: Control
	{
		private PathGeometry m_valuesPathGeometry;
		private PathFigure m_valuesPathFigure;
		private DMXHistory m_history;

		static HistoryControl()
		{
			DefaultStyleKeyProperty.OverrideMetadata(
				typeof(HistoryControl), new FrameworkPropertyMetadata(typeof(HistoryControl)));
		}

		public HistoryControl()
		{
			SnapsToDevicePixels = true;

			m_valueBrush = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255));
			m_valueBrush.Freeze();

			m_valuePen = new Pen(m_valueBrush, 1);
			m_valuePen.Freeze();

			m_valuesPathGeometry = new PathGeometry();
			m_valuesPathGeometry.FillRule = FillRule.Nonzero;
			m_valuesPathGeometry.Figures = new PathFigureCollection();

			m_valuesPathFigure = new PathFigure();
			m_valuesPathFigure.IsClosed = false;
			m_valuesPathGeometry.Figures.Add(m_valuesPathFigure);
		}

		public void setHistory(DMXHistory history)
		{
			// Passing the same history again skips rescaling and redrawing, and null keeps the
			// current history.
			if(ReferenceEquals(history, m_history) == true)
			{
				return;
			}

			if(history == null)
			{
				return;
			}

			m_history = history;
			setMinMax(history.Minimum, history.Maximum);

			InvalidateVisual();
		}

		private int m_zoomOutLevel = 1; // Used to select if quick-sample or thorough sample is used.
		public int ZoomOutLevel { get => m_zoomOutLevel; set => m_zoomOutLevel = value; }

		public void setMinMax(double min, double max)
		{
			m_minValue = min;
			m_maxValue = max;

			m_valueSpan = max - min;
			// A span of zero or less is set to 1 so scaling never divides by zero; with min = max
			// = 50, every value is drawn at the bottom.
			if(m_valueSpan <= 0)
			{
				m_valueSpan = 1;
			}
		}

		private double m_minValue = -100.0;
		public double MinimumValue { get => m_minValue; set { setMinMax(value, MaximumValue); } }

		private double m_maxValue = 100.0;
		public double MaximumValue { get => m_maxValue; set { setMinMax(MinimumValue, value); } }

		private double m_valueSpan = 200.0;

		public void refreshValues()
		{
			// Segments exist only after OnRender has sized the figure.
			if(m_history == null || m_valuesPathFigure.Segments.Count == 0)
			{
				return;
			}

			int width = (int)RenderSize.Width;
			int height = (int)RenderSize.Height;
			byte[] historyBytes = m_history.History;

			// With ZoomOutLevel z, each pixel reads every z-th byte, so at most (length - 1) / z
			// samples fit; z must be at least 1.
			int sampleLength = Math.Min(width, (historyBytes.Length - 1) / ZoomOutLevel);
			int sampleSkipSize = ZoomOutLevel;
			// The samples end at the newest value, just before HistoryFirstIndex. The start index
			// is rounded down to a multiple of the skip size.
			int i = (m_history.HistoryFirstIndex + historyBytes.Length
				- (sampleLength * sampleSkipSize))
				/ sampleSkipSize * sampleSkipSize;

			// Example: 1000 bytes, HistoryFirstIndex 300, z = 1 and 500 samples give i = 800; the
			// loop reads 800 to 999, then wraps to 0 to 299.
			int posX = 0;
			// Scaling example: with height 102, min 0 and max 255, a value of 255 maps to y 0 and
			// a value of 0 maps to y 100.
			int maxValueHeight = height - 2;
			int posY = 0;
			// Points are written from the right, so the oldest sample read lands at x =
			// sampleLength - 1 and the newest at x = 0.
			for(; posX < sampleLength; posX++)
			{
				// Wrap index
				i = i % historyBytes.Length;

				// Bound history value
				double historyValue = historyBytes[i];
				if(historyValue < m_minValue)
				{
					historyValue = m_minValue;
				}
				else if(historyValue > m_maxValue)
				{
					historyValue = m_maxValue;
				}

				// Scale history to height.
				posY = maxValueHeight - (int)((historyValue - m_minValue) / m_valueSpan
					* maxValueHeight);
				(m_valuesPathFigure.Segments[sampleLength - posX - 1] as LineSegment).Point =
					new System.Windows.Point(sampleLength - posX - 1, posY);

				i += sampleSkipSize;
			}
			// posY holds the newest value from the last pass, or 0 if there were no samples.
			m_valuesPathFigure.StartPoint = new System.Windows.Point(0, posY);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			// A new width changes how many segments fit, so the figure is re-sized in a full
			// render.
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			int width = (int)RenderSize.Width;
			int height = (int)RenderSize.Height;

			resizeValuesPathGeometry(width, height);

			drawingContext.DrawGeometry(null, m_valuePen, m_valuesPathGeometry);
			renderGrid(drawingContext);
			// Points are set after DrawGeometry because refreshValues changes the same unfrozen
			// figure that was handed to the drawing context.
			refreshValues();
		}

		private Brush m_valueBrush;
		private Pen m_valuePen;

		private void renderGrid(DrawingContext drawingContext)
		{
			double zeroY = RenderSize.Height / 2.0;

			var gridBrush = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
			gridBrush.Freeze();
			var gridPen = new Pen(gridBrush, 1);
			gridPen.Freeze();

			drawingContext.DrawLine(gridPen, new Point(0, zeroY),
				new Point(RenderSize.Width, zeroY));

			drawingContext.DrawLine(gridPen, new Point(0, 0),
				new Point(RenderSize.Width, 0));

			drawingContext.DrawLine(gridPen, new Point(0, RenderSize.Height),
				new Point(RenderSize.Width, RenderSize.Height));
		}

		private void resizeValuesPathGeometry(int width, int height)
		{
			int sampleAmount = 0;
			// Without a history the count is zero, so every segment is removed.
			if(m_history != null)
			{
				byte[] historyBytes = m_history.History;
				sampleAmount = Math.Min(width, historyBytes.Length - 1);
			}

			// If the sample size is greater than the line segments, we need to add more.
			if(m_valuesPathFigure.Segments.Count < sampleAmount)
			{
				for(int i = m_valuesPathFigure.Segments.Count; i < sampleAmount; i++)
				{
					m_valuesPathFigure.Segments.Add(new LineSegment(
						new Point(i, 0), true));
				}
			}
			else
			{
				int segmentsCountRemainder = m_valuesPathFigure.Segments.Count - sampleAmount;
				for(int i = 0; i < segmentsCountRemainder; i++)
				{
					m_valuesPathFigure.Segments.RemoveAt(m_valuesPathFigure.Segments.Count - 1);
				}
			}
		}
	}
}
