/*
 * Gives each View a splash form: borderless, topmost, 475 by 250 and centred, which once shown
 * fades in a coloured background behind company, product, version and about text, then closes
 * itself. A Windows Forms timer drives the fade on the UI thread, and the picture box's Paint
 * handler draws everything from the public text and color fields, read again on every repaint.
 */
namespace Minolio.Common {

	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public abstract class View {
		public readonly Splash splash = new Splash();

		protected View() {}

		public class Splash : Form {
			readonly Font bigFont = new Font("Microsoft Sans Serif", 36F, FontStyle.Bold, GraphicsUnit.Point);
			readonly Font middleFont = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Bold, GraphicsUnit.Point);
			readonly Font littleFont = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point);
			PictureBox body;
			StringFormat stringFormat;
			int presentationTime;

			public string company = "";
			public string product = "";
			public string version = "";
			public string about = "";
			public Color color = Color.Gray;

			public Splash() {
				this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

				BackColor = Color.White;
				BackgroundImageLayout = ImageLayout.None;
				ClientSize = new Size(475, 250);
				FormBorderStyle = FormBorderStyle.None;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.CenterScreen;
				TopMost = true;

				body = new PictureBox();
				body.BackColor = Color.Transparent;
				body.Location = new Point(0, 0);
				body.Size = new Size(475, 250);
				Controls.Add(body);

				stringFormat = new StringFormat();
				stringFormat.LineAlignment = StringAlignment.Far;
			}

			protected override void OnShown(EventArgs e) {
				base.OnShown(e);

				doAnimation();
			}

			void doAnimation() {
				// A Windows Forms timer ticks on the UI thread, so the handler may refresh
				// controls and close the form directly.
				var updater = new System.Windows.Forms.Timer();
				updater.Interval = 50;
				float backColorAlpha = 0;

				updater.Tick += (sender, e2) => {
					presentationTime += updater.Interval;

					// Alpha rises 0.05 per 50 ms tick, about 20 ticks or one second, reaching a
					// brush alpha near 200 of 255; after that no more repaints are forced.
					if (backColorAlpha < 1) {
						backColorAlpha += 0.05F;
						body.Refresh();
					}

					// 3000 ms is 60 ticks, after which the timer stops and the form closes.
					if (presentationTime >= 3000) {
						updater.Stop();
						Close();
					}
				};

				body.Paint += (sender, e2) => {
					e2.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
					using (var brush = new SolidBrush(Color.FromArgb((int)(backColorAlpha * 200), color)))
						e2.Graphics.FillRectangle(brush, e2.ClipRectangle);
					e2.Graphics.DrawString(company, middleFont, Brushes.White, 15, 15);
					e2.Graphics.DrawString(product, bigFont, Brushes.White, 15, 70);
					SizeF verSize = e2.Graphics.MeasureString(version, littleFont);
					// Version text ends 30 pixels from the right edge; the white bars at y 120 run
					// from x 10 up to the text and 15 pixels past it.
					PointF verPt = new PointF(body.ClientSize.Width - 30 - verSize.Width, 120);
					e2.Graphics.DrawString(version, littleFont, Brushes.White, verPt.X, 115);
					e2.Graphics.FillRectangle(Brushes.White, 10, 120, verPt.X - 10, 3);
					e2.Graphics.FillRectangle(Brushes.White, verPt.X + verSize.Width, 120, 15, 3);
					// Far line alignment puts the about text at the bottom of its 450 by 100 box.
					e2.Graphics.DrawString(about, littleFont, Brushes.White, new RectangleF(15, 130, 450, 100), stringFormat);
					// Layout and border follow the whole control, not the clip, which may be only a part.
					e2.Graphics.DrawRectangle(Pens.White, 0, 0, body.ClientSize.Width - 1, body.ClientSize.Height - 1);
				};

				updater.Start();
			}
		}
	}
}
