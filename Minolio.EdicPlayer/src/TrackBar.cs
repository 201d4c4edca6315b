/*
 * A custom-drawn slider control whose value lies between Minimum and Maximum. The value can be
 * changed by code, by the mouse wheel while the pointer is over the control, or by dragging with
 * the left button. Painting maps the value to a pixel position, fills the bar from the zero point
 * to the value, and draws a thumb line. A drag raises ValueChanged and ValueChangingByMouse on
 * press, on each move and on release. ValueChangedByMouse is raised on release only if the value
 * differs from the value at the press.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Minolio.EdicPlayer {
	public class TrackBar : Control {
		/// <summary>
		/// Raised on every value update, including clamped updates that leave the value unchanged.
		/// </summary>
		public event EventHandler ValueChanged = null;
		public event EventHandler ValueChangingByMouse = null;
		public event EventHandler ValueChangedByMouse = null;

		protected virtual void OnValueChanged() {
			if(this.ValueChanged != null)
				this.ValueChanged(this, EventArgs.Empty);
		}

		protected virtual void OnValueChangingByMouse() {
			if(this.ValueChangingByMouse != null)
				this.ValueChangingByMouse(this, EventArgs.Empty);
		}

		protected virtual void OnValueChangedByMouse() {
			if(this.ValueChangedByMouse != null)
				this.ValueChangedByMouse(this, EventArgs.Empty);
		}

		/// <summary>
		/// The count is applied only while the pointer is inside the control. A vertical bar
		/// reverses the sign, and results outside the range are clamped to the nearest bound, so
		/// ValueChanged is raised even when the value is already at the limit.
		/// </summary>
		public void MouseWheel(int count) {
			if(!mouseInRegion)
				return;
			if(this.orientation == Orientation.Vertical)
				count *= -1;

			if((this._value + count >= this.minimum) & (this._value + count <= this.maximum)) {
				this._value += count;
				Invalidate();
				OnValueChanged();
			} else if(this._value + count < this.minimum) {
				this._value = this.minimum;
				Invalidate();
				OnValueChanged();
			} else if(this._value + count > this.maximum) {
				this._value = this.maximum;
				Invalidate();
				OnValueChanged();
			}
		}

		private Rectangle barRect;
		private Rectangle barHalfRect;
		private Rectangle selRect;
		private Orientation orientation;

		public Orientation Orientation {
			get { return orientation; }
			// Swapping the width and height keeps the bar's long side along the new orientation.
			set {
				if(orientation != value) {
					orientation = value;
					int t = this.Width;
					this.Width = this.Height;
					this.Height = t;
					Invalidate();
				}
			}
		}

		private int _value;
		private int minimum;
		private int maximum;

		public int Value {
			get {
				return this._value;
			}
			set {
				// Out-of-range values are ignored silently rather than clamped.
				if(value >= this.minimum && value <= this.maximum) {
					this._value = value;
					Invalidate();
					OnValueChanged();
				}
			}
		}

		public int Minimum {
			get { return this.minimum; }
			set {
				// A minimum at or above the maximum is ignored, and an existing value below the
				// new minimum is pulled up without raising ValueChanged.
				if(value >= this.maximum)
					return;
				this.minimum = value;
				if(this._value < this.minimum)
					this._value = this.minimum;
				Invalidate();
			}
		}

		public int Maximum {
			get { return this.maximum; }
			set {
				// A maximum at or below the minimum is ignored, and a value above the new maximum
				// is pulled down without raising an event.
				if(value <= this.minimum)
					return;
				this.maximum = value;
				if(this._value > this.maximum)
					this._value = this.maximum;
				Invalidate();
			}
		}

		public bool Effects;
		public Color ColorAfterThumb;
		public Color ColorBeforeThumb;

		public TrackBar() {
			this.SetStyle(
				ControlStyles.UserPaint |
				ControlStyles.ResizeRedraw |
				ControlStyles.UserMouse |
				ControlStyles.SupportsTransparentBackColor |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer,
				true
			);
			this.SetStyle(ControlStyles.Selectable, false);
			this.TabStop = false;
			this.BackColor = Color.Transparent;
			this.orientation = Orientation.Horizontal;
			// Maximum is still 0 here, so this assignment is rejected and the minimum stays at its
			// default of 0; the assignment of Maximum below is the one that takes effect.
			this.Minimum = 0;
			this.Maximum = 100;
			this.Value = 0;
			this.Effects = true;
			this.ColorAfterThumb = Color.FromArgb(64, 64, 64);
			this.ColorBeforeThumb = Color.Maroon;
		}

		protected override void OnPaint(PaintEventArgs e) {
			// Each gradient runs from the base colour to a much lighter tint of it.
			Color tColorBeforeThumb = ControlPaint.LightLight(ColorBeforeThumb);
			Color tColorAfterThumb = ControlPaint.LightLight(ColorAfterThumb);

			// A disabled control draws everything lightened twice, and a hovered control with
			// Effects on draws everything lightened once.
			if(!Enabled) {
				draw(e,
					ControlPaint.LightLight(ColorAfterThumb),
					ControlPaint.LightLight(tColorAfterThumb),
					ControlPaint.LightLight(ColorBeforeThumb),
					ControlPaint.LightLight(tColorBeforeThumb),
					ControlPaint.LightLight(Color.Black)
				);
			} else {
				if(Effects & mouseInRegion) {
					draw(e,
						ControlPaint.Light(ColorAfterThumb),
						ControlPaint.Light(tColorAfterThumb),
						ControlPaint.Light(ColorBeforeThumb),
						ControlPaint.Light(tColorBeforeThumb),
						ControlPaint.Light(Color.Black)
					);
				} else {
					draw(e,
						ColorAfterThumb,
						tColorAfterThumb,
						ColorBeforeThumb,
						tColorBeforeThumb,
						Color.Black
					);
				}
			}
			base.OnPaint(e);
		}

		private Pen thumbPen = new Pen(Color.Black);

		/// <summary>
		/// Draw tackbar
		/// </summary>
		private void draw(PaintEventArgs e, Color barColor1, Color barColor2,
				Color selColor1, Color selColor2, Color thumbColor) {
			try {
				// Calculate points
				int value;
				int val0;

				if(this.orientation == Orientation.Horizontal) {
					// Horisontal position
					value = (this._value - this.minimum) * this.ClientRectangle.Width / (this.maximum - this.minimum);
					// A value equal to the maximum would fall one pixel past the edge, so it is
					// clamped to the last column.
					if(value >= this.ClientRectangle.Width)
						value = this.ClientRectangle.Width - 1;

					// Start point for positive and negative values of this._value
					val0 = (0 - this.minimum) * this.ClientRectangle.Width / (this.maximum - this.minimum);
				} else {
					// Vertical position
					value = (this._value - this.minimum) * this.ClientRectangle.Height / (this.maximum - this.minimum);
					if(value >= this.ClientRectangle.Height)
						value = this.ClientRectangle.Height - 1;

					// Start point for positive and negative values of this._value
					val0 = (0 - this.minimum) * this.ClientRectangle.Height / (this.maximum - this.minimum);
				}

				// Draw bars
				barRect = this.ClientRectangle;
				LinearGradientMode mode;
				if(this.orientation == Orientation.Horizontal) {
					// Apply inflations
					barRect.Inflate(0, -barRect.Height / 3);
					// One pixel is trimmed so that DrawRectangle's outline, which extends one
					// pixel beyond the width, stays inside the control.
					barRect.Width--;

					barHalfRect = barRect;
					// The gradient spans half the bar, and TileFlipXY mirrors it, so the colours
					// run from base to light and back across the bar.
					barHalfRect.Height /= 2;

					mode = LinearGradientMode.Vertical;

					selRect = barRect;
					// For the example above, a value of 25 fills from 100 with width 50, and a
					// value of -25 (at position 50) fills from 50 with width 100-50+1 = 51.
					if(this._value >= 0) {// From 0 to this._value
						selRect.X = val0;
						selRect.Width = value - val0;
					} else {// From this._value to 0
						selRect.X = value;
						selRect.Width = val0 - value + 1;
					}
				} else {
					// Apply inflations
					barRect.Inflate(-barRect.Width / 3, 0);
					barRect.Height--;

					barHalfRect = barRect;
					barHalfRect.Width /= 2;

					// Vertical gradient needs 'horizontal' mode, because
					// calculatins are made by width.
					mode = LinearGradientMode.Horizontal;

					selRect = barRect;
					if(this._value >= 0) {// From 0 to this._value
						selRect.Y = val0;
						selRect.Height = value - val0;
					} else {// From this._value to 0
						selRect.Y = value;
						selRect.Height = val0 - value + 1;
					}
				}

				using(LinearGradientBrush brush1 = new LinearGradientBrush(barHalfRect, barColor1, barColor2, mode)) {
					brush1.WrapMode = WrapMode.TileFlipXY;
					e.Graphics.FillRectangle(brush1, barRect);

					using(LinearGradientBrush brush2 = new LinearGradientBrush(barHalfRect, selColor1, selColor2, mode)) {
						brush2.WrapMode = WrapMode.TileFlipXY;
						e.Graphics.FillRectangle(brush2, selRect);
					}

					e.Graphics.DrawRectangle(Pens.White, barRect);
				}

				// Draw cursor
				thumbPen.Color = thumbColor;
				if(this.orientation == Orientation.Horizontal)
					e.Graphics.DrawLine(thumbPen, value, 1, value, this.ClientRectangle.Height - 2);
				else
					e.Graphics.DrawLine(thumbPen, 1, value, this.ClientRectangle.Width - 2, value);
			} catch(Exception) {
				// Sometimes ClientRectangle.Width is 0
			}
		}

		protected override void OnEnabledChanged(EventArgs e) {
			base.OnEnabledChanged(e);
			Invalidate();
		}

		private bool mouseInRegion;
		protected override void OnMouseEnter(EventArgs e) {
			base.OnMouseEnter(e);
			mouseInRegion = true;
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e) {
			base.OnMouseLeave(e);
			mouseInRegion = false;
			Invalidate();
		}

		private int oldValue;
		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			if(e.Button == MouseButtons.Left) {
				// The value at the press is saved so that OnMouseUp can tell whether the drag
				// changed anything.
				oldValue = this._value;
				Capture = true;
				OnValueChanged();
				OnValueChangingByMouse();
				// Calling OnMouseMove here makes the value jump to the clicked position
				// immediately.
				OnMouseMove(e);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);

			if(Capture & (e.Button == MouseButtons.Left)) {
				int mouseValue = (orientation == Orientation.Horizontal ? e.Location.X : e.Location.Y);
				int range = (orientation == Orientation.Horizontal ? ClientSize.Width : ClientSize.Height) - 1;

				// The pixel position is mapped linearly onto the range; for example, with width
				// 101, range 0 to 100 and x = 50, the value is 0 + 50*100/100 = 50. Positions
				// outside the control are clamped below.
				this._value = (int)Math.Round(this.minimum + (float)mouseValue * (this.maximum - this.minimum) / range);

				if(this._value <= this.minimum)
					this._value = this.minimum;
				if(this._value >= this.maximum)
					this._value = this.maximum;

				OnValueChanged();
				OnValueChangingByMouse();
			}
			// The control repaints on every move, not only during a drag.
			Invalidate();
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			// Only the release of a left press ends a drag.
			if(e.Button != MouseButtons.Left)
				return;
			Capture = false;
			OnValueChanged();
			OnValueChangingByMouse();
			// ValueChangedByMouse fires once per drag and only for a net change, while the other
			// two events fire on every step.
			if(oldValue != this._value)
				OnValueChangedByMouse();
			Invalidate();
		}
	}
}
