/*
 * Builds the player's Windows Forms window and routes every user interaction to a single delegate.
 * The View constructor creates the nested controls (menu, waveform canvas, time axis, playback
 * toolstrip, status label, dialogs), docks them into the main form, fills in the splash data, and
 * subscribes each control event to one of the six ViewDelegate methods. Because several controls
 * share one method, the delegate tells them apart by sender. Data flows back through the controls'
 * Draw* methods, which store values and then invalidate or refresh. shouldExecute queues work onto
 * the main form's UI thread, and MainForm reads and writes the window geometry in the shared
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

namespace Minolio.EdicPlayer
{
    class View : Common.View
    {
        /// <summary>
        /// Receiver of all view events, attached in the View constructor. Many controls are wired
        /// to the same method, so an implementation must compare sender against the public controls
        /// (or event args) to know what happened.
        /// </summary>
        internal interface ViewDelegate
        {
            /// <summary>
            /// Attached to mainForm.Shown, which Windows Forms raises only the first time the form
            /// is displayed.
            /// </summary>
            void viewDidFirstAppear(object sender, EventArgs e);
            /// <summary>
            /// Attached to mainForm.FormClosing; the handler may set e.Cancel to keep the window
            /// open.
            /// </summary>
            void viewWillDeinit(object sender, FormClosingEventArgs e);
            /// <summary>
            /// Shared by the File and Edit menu items, the playback buttons, the position indicator
            /// and the context menu item.
            /// </summary>
            void viewGotClickEvent(object sender, EventArgs e);
            /// <summary>
            /// Attached only to the main form's KeyDown event.
            /// </summary>
            void viewGotKeyDownEvent(object sender, KeyEventArgs e);
            /// <summary>
            /// Attached to FileOk of both the open and save dialogs; setting e.Cancel keeps the
            /// dialog open with the chosen name rejected.
            /// </summary>
            void viewWillChanged(object sender, System.ComponentModel.CancelEventArgs e);
            /// <summary>
            /// Raised for slider value changes, axis seeking and a completed waveform selection;
            /// the handler reads the new value from the sender control.
            /// </summary>
            void viewDidChanged(object sender, EventArgs e);
        }

        /// <summary>
        /// Set once in the constructor and used only to wire events there.
        /// </summary>
        readonly ViewDelegate viewDelegate;

        /// <summary>
        /// Queues method to run later on the thread that owns mainForm via BeginInvoke and returns
        /// at once, so it can be called from worker threads. The form's handle must already exist,
        /// or BeginInvoke throws.
        /// </summary>
        public void shouldExecute(MethodInvoker method)
        {
            // Captured before queuing, because when method finally runs the stack shows only the
            // message loop, not the code that asked for the work.
            string stackTrace = Environment.StackTrace;
            mainForm.BeginInvoke(new MethodInvoker(delegate()
            {
                try
                {
                    method();
                }
                catch (Exception e)
                {
                    // Logs where the work was queued from, then rethrows on the UI thread.
                    Program.log.Info(stackTrace);
                    throw e;
                }
            }));
        }

        /// <summary>
        /// Modal; blocks until the user answers and returns DialogResult.Yes or DialogResult.No.
        /// The caption comes from the localized "V_Warning" string.
        /// </summary>
        public DialogResult ShowYesNoWarning(string message)
        {
            return MessageBox.Show(message, Program.resources.localizedStrings["V_Warning"], MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        }

        public DialogResult ShowWarning(string message)
        {
            return MessageBox.Show(message, Program.resources.localizedStrings["V_Warning"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public DialogResult ShowError(string message)
        {
            return MessageBox.Show(message, Program.resources.localizedStrings["V_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// One open dialog and one save dialog, created once and reused, so settings made here and
        /// values such as FileName carry over between uses.
        /// </summary>
        internal class FileDialogs
        {
            public readonly OpenFileDialog openFileDialog = new OpenFileDialog();
            public readonly SaveFileDialog saveFileDialog = new SaveFileDialog();

            public FileDialogs()
            {
                openFileDialog.Title = Program.resources.localizedStrings["V_OpenFile"];
                // Filter entries come in description|patterns pairs; the first, localized entry
                // combines every supported extension and is the default selection.
                openFileDialog.Filter = Program.resources.localizedStrings["V_AllSupportedFiles"] + "|*.mp3;*.mp2;*.mp1;*.ogg;*.aif;*.aiff;*.wav;*.flac|MPEG Audio (*.mp3;*.mp2;*.mp1)|*.mp3;*.mp2;*.mp1|OggVorbis (*.ogg)|*.ogg|Audio Interchange File Format (*.aif;*.aiff)|*.aif;*.aiff|Wave (Microsoft) (*.wav)|*.wav|Free Lossless Audio Codec (*.flac)|*.flac";

                saveFileDialog.Title = Program.resources.localizedStrings["V_SaveFile"];
                saveFileDialog.Filter = "Wave Format (*.wav)|*.wav|Free Lossless Audio Codec (*.flac)|*.flac";
                // With both checks off the dialog itself neither asks about overwriting nor
                // requires the file to exist; a FileOk handler can still cancel the choice.
                saveFileDialog.OverwritePrompt = false;
                saveFileDialog.CheckFileExists = false;
            }
        }

        /// <summary>
        /// Label meant to float centered over its parent, hidden until someone sets Visible.
        /// </summary>
        internal class StatusLabel : Label
        {
            public StatusLabel()
            {
                SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

                // No anchoring, because the position is computed by hand in the two overrides
                // below.
                Anchor = AnchorStyles.None;
                BackColor = Color.LightGray;
                TextAlign = ContentAlignment.MiddleCenter;

                Visible = false;
                // With AutoSize the label's Width and Height follow the text, which the centering
                // math reads.
                AutoSize = true;
                Font = new Font("Microsoft Sans Serif", 12.0F, FontStyle.Regular);
            }

            /// <summary>
            /// Recenters from the current size. Example: parent client area 800x400, label 200x30
            /// gives Left 300 and Top 185. Parent is dereferenced, so the label must be in a parent
            /// before its text changes.
            /// </summary>
            protected override void OnTextChanged(EventArgs e)
            {
                base.OnTextChanged(e);
                Left = (Parent.ClientSize.Width - Width) / 2;
                Top = (Parent.ClientSize.Height - Height) / 2;
            }

            /// <summary>
            /// Centers the label when it is placed into a parent, as happens when View adds it to
            /// waveCanvas.
            /// </summary>
            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                Left = (Parent.ClientSize.Width - Width) / 2;
                Top = (Parent.ClientSize.Height - Height) / 2;
            }
        }

        /// <summary>
        /// Fixed-height toolstrip of playback controls. Items.Add order puts a spacer first, then
        /// the volume bar, the backward, play/pause and forward buttons, and the auto-pause bar;
        /// the position indicator is aligned to the right end. OnResize sizes the spacer so the
        /// middle group sits near the center.
        /// </summary>
        internal class PlaybackControl : ToolStrip
        {
            /// <summary>
            /// Empty, fixed-size label used only as a spacer whose width OnResize recalculates.
            /// </summary>
            public readonly ToolStripLabel flexibleSeparator = new ToolStripLabel();

            public readonly VolumeTrackBar volumeTrackBar = new VolumeTrackBar();
            public readonly AutoPauseTrackBar autoPauseTrackBar = new AutoPauseTrackBar();

            public readonly ToolStripButton moveToStartButton;
            public readonly ToolStripButton backwardButton;
            public readonly ToolStripButton playPauseButton;
            public readonly ToolStripButton forwardButton;
            public readonly ToolStripButton moveToEndButton;

            public readonly PositionIndicator positionIndicator = new PositionIndicator();

            public PlaybackControl()
            {
                GripStyle = ToolStripGripStyle.Hidden;
                CanOverflow = false;
                
                // Height is fixed at 50; the width comes from docking to the form's bottom edge.
                AutoSize = false;
                Size = new Size(100, 50);
                // The image list uses the same 32x32 size as ImageScalingSize so the icons are not
                // rescaled; buttons select images by the keys added below.
                ImageScalingSize = new System.Drawing.Size(32, 32);

                ImageList = new ImageList();
                ImageList.ImageSize = ImageScalingSize;
                ImageList.ColorDepth = ColorDepth.Depth32Bit;
                // Images load from embedded resources by manifest name; if a name does not match,
                // the stream is null and Image.FromStream throws. The "pause" image is added but
                // not assigned here, so it is available for a later ImageKey swap on
                // playPauseButton.
                ImageList.Images.Add("moveToStart", Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Minolio.EdicPlayer.Resources.playback-moveToStart.png")));
                ImageList.Images.Add("backward", Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Minolio.EdicPlayer.Resources.playback-backward.png")));
                ImageList.Images.Add("play", Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Minolio.EdicPlayer.Resources.playback-play.png")));
                ImageList.Images.Add("pause", Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Minolio.EdicPlayer.Resources.playback-pause.png")));
                ImageList.Images.Add("forward", Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Minolio.EdicPlayer.Resources.playback-forward.png")));
                ImageList.Images.Add("moveToEnd", Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Minolio.EdicPlayer.Resources.playback-moveToEnd.png")));

                // AutoSize off so the Width assigned in OnResize is kept.
                flexibleSeparator.AutoSize = false;
                Items.Add(flexibleSeparator);

                // ToolStripControlHost lets an ordinary control sit in the strip; 100x44 with 7
                // pixels of padding around the bar.
                ToolStripControlHost volumeTrackBarHost = new ToolStripControlHost(volumeTrackBar);
                volumeTrackBarHost.Size = new Size(100, 44);
                volumeTrackBarHost.Padding = new Padding(7);
                Items.Add(volumeTrackBarHost);

                moveToStartButton = new ToolStripButton();
                moveToStartButton.ImageKey = "moveToStart";
                moveToStartButton.AutoSize = false;
                moveToStartButton.Size = new Size(44, 44);

                backwardButton = new ToolStripButton();
                backwardButton.ImageKey = "backward";
                backwardButton.AutoSize = false;
                backwardButton.Size = new Size(44, 44);
                Items.Add(backwardButton);

                playPauseButton = new ToolStripButton();
                playPauseButton.ImageKey = "play";
                playPauseButton.AutoSize = false;
                playPauseButton.Size = new Size(44, 44);
                Items.Add(playPauseButton);

                forwardButton = new ToolStripButton();
                forwardButton.ImageKey = "forward";
                forwardButton.AutoSize = false;
                forwardButton.Size = new Size(44, 44);
                Items.Add(forwardButton);

                moveToEndButton = new ToolStripButton();
                moveToEndButton.ImageKey = "moveToEnd";
                moveToEndButton.AutoSize = false;
                moveToEndButton.Size = new Size(44, 44);

                ToolStripControlHost autoPauseTrackBarHost = new ToolStripControlHost(autoPauseTrackBar);
                autoPauseTrackBarHost.Size = new Size(100, 44);
                autoPauseTrackBarHost.Padding = new Padding(7);
                Items.Add(autoPauseTrackBarHost);

                positionIndicator.Size = new Size(200, 44);
                // Right alignment makes the strip place the indicator at its right end no matter
                // where it is in Items.
                positionIndicator.Alignment = ToolStripItemAlignment.Right;
                Items.Add(positionIndicator);


            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
            }

            /// <summary>
            /// Subtracts every other item's width from the strip width to find the free space. If
            /// that space is larger than the indicator, the spacer takes the average of the two;
            /// otherwise it takes all of it. Example: width 800 gives 798; items of 100+132+100+200
            /// leave 266, so the spacer gets (266+200)/2 = 233. The middle group then spans
            /// 233..565, centered near 399. Item bounds come from the last layout pass.
            /// </summary>
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);

                int fixedWidth = Width - 2;
                foreach (ToolStripItem item in Items)
                    if (item != flexibleSeparator)
                        fixedWidth -= item.Bounds.Width;

                if (fixedWidth > 0)
                    flexibleSeparator.Width = fixedWidth > positionIndicator.Width ?
                        (fixedWidth + positionIndicator.Width) / 2 : fixedWidth;
                else
                    flexibleSeparator.Width = 0;
            }

            /// <summary>
            /// Track bar whose background shows two level meters, the left channel in the top half
            /// and the right channel in the bottom half.
            /// </summary>
            internal class VolumeTrackBar : TrackBar
            {
                int leftLevel;
                int rightLevel;

                public VolumeTrackBar()
                {
                    ColorBeforeThumb = Color.Green;
                    Width = 100;
                }

                /// <summary>
                /// Levels are fractions of the bar; the drawable width is Width-3 pixels, and the
                /// cast truncates. Example: Width 100 and level 0.5 give (int)48.5 = 48 pixels.
                /// </summary>
                public void DrawLevels(float leftLevel, float rightLevel)
                {
                    this.leftLevel = (int)(leftLevel * (Width - 3));
                    this.rightLevel = (int)(rightLevel * (Width - 3));
                    Invalidate();
                }

                /// <summary>
                /// Paints after the base background so the meters appear over it, starting one
                /// pixel in from the left.
                /// </summary>
                protected override void OnPaintBackground(PaintEventArgs pevent)
                {
                    base.OnPaintBackground(pevent);
                    pevent.Graphics.FillRectangle(Brushes.Black, 1, 0, leftLevel, Height / 2);
                    pevent.Graphics.FillRectangle(Brushes.Black, 1, Height / 2, rightLevel, Height / 2);
                }
            }

            /// <summary>
            /// Track bar whose background shows a progress fill, red while paused and black
            /// otherwise.
            /// </summary>
            internal class AutoPauseTrackBar : TrackBar
            {
                int progress;
                bool paused;

                public AutoPauseTrackBar()
                {
                    Width = 100;
                    ColorBeforeThumb = Color.Blue;
                }

                /// <summary>
                /// progress is a fraction scaled to Width-3 pixels in the same way as the volume
                /// levels.
                /// </summary>
                public void DrawStatus(float progress, bool paused)
                {
                    this.paused = paused;
                    this.progress = (int)(progress * (Width - 3));
                    Invalidate();
                }

                protected override void OnPaintBackground(PaintEventArgs pevent)
                {
                    base.OnPaintBackground(pevent);
                    pevent.Graphics.FillRectangle(paused ? Brushes.Red : Brushes.Black, 1, 0, progress, Height);
                }
            }

            /// <summary>
            /// Toolstrip button that paints its own one- or two-line text. DisplayStyle None stops
            /// the button from drawing its own text or image, while clicks still raise Click.
            /// </summary>
            internal class PositionIndicator : ToolStripButton
            {
                string timeString;
                string dateString;
                readonly Font timeFont = new Font("Tahoma", 12.0F, FontStyle.Bold);
                readonly Font dateFont = new Font("Tahoma", 8.25F, FontStyle.Bold);
                /// <summary>
                /// Shared centered alignment, both horizontal and vertical, for every DrawString
                /// call in OnPaint.
                /// </summary>
                readonly StringFormat stringFormat = new StringFormat();

                public PositionIndicator()
                {
                    AutoSize = false;
                    DisplayStyle = ToolStripItemDisplayStyle.None;
                    stringFormat.Alignment = StringAlignment.Center;
                    stringFormat.LineAlignment = StringAlignment.Center;
                }

                /// <summary>
                /// Pass a null dateString for single-line mode; the strings are painted on the next
                /// repaint.
                /// </summary>
                public void Draw(string timeString, string dateString)
                {
                    this.timeString = timeString;
                    this.dateString = dateString;
                    Invalidate();
                }

                /// <summary>
                /// With a date, the time fills a band from Height/8 to 5/8 and the date a band from
                /// 5/8 to 7/8, using integer division. Example: Height 44 gives time at y 5..27 and
                /// date at y 27..38. Without a date, the time is centered in the whole height.
                /// </summary>
                protected override void OnPaint(PaintEventArgs e)
                {
                    base.OnPaint(e);

                    if (dateString != null)
                    {
                        e.Graphics.DrawString(timeString, timeFont, Brushes.Black, new RectangleF(0, Height / 8, Width, Height / 2), stringFormat);
                        e.Graphics.DrawString(dateString, dateFont, Brushes.Black, new RectangleF(0, Height * 5 / 8, Width, Height / 4), stringFormat);
                    }
                    else
                        e.Graphics.DrawString(timeString, timeFont, Brushes.Black, new RectangleF(0, 0, Width, Height), stringFormat);
                }
            }
        }

        /// <summary>
        /// Draws the waveform of one or more channels, each in its own horizontal band, highlights
        /// a selected range, and lets the user drag to select. In the coordinates passed to Draw, x
        /// runs 0..1 across and y spans -1..1, with channel 0 in the band nearest y = 1.
        /// </summary>
        internal class WaveCanvas : OpenGLCanvas
        {
            #region Properties.

            /// <summary>
            /// One float[] per channel, holding two values per column. It starts as one channel
            /// with a single zero pair, so a flat line is drawn before any data arrives.
            /// </summary>
            List<float[]> peaks;

            /// <summary>
            /// Selection bounds as fractions of the width; DrawSelection keeps start ≤ stop within
            /// 0..1.
            /// </summary>
            float selectionStart;
            float selectionStop;

            public Color WaveColor;
            public Color SelectedWaveColor;
            public Color SelectionBackColor;

            #region Events.

            /// <summary>
            /// Raised on mouse-up after a drag that changed the position; handlers read
            /// SelectionStart and SelectionStop.
            /// </summary>
            public EventHandler FragmentSelection;

            #endregion

            #endregion

            public float SelectionStart
            {
                get { return selectionStart; }
            }

            public float SelectionStop
            {
                get { return selectionStop; }
            }

            public WaveCanvas()
            {
                Cursor = Cursors.IBeam;
                BackColor = Color.White;

                WaveColor = ControlPaint.Light(Color.Blue);
                SelectedWaveColor = Color.FromArgb(192, 192, 192);
                SelectionBackColor = Color.Gray;

                Margin = new Padding(0);

                peaks = new List<float[]>();
                peaks.Add(new float[2]);
            }

            #region Painting.

            /// <summary>
            /// Paints in layers: background, the selection rectangle, the peak lines, the borders
            /// between channels, and a center line per channel. Peaks can be null only through the
            /// DrawPeaks overload that takes a colour, and then nothing is drawn.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                if (peaks == null)
                    return;

                #region Draw data.

                InitDrawing(BackColor);

                // Preparation for selection
                float selectionStart;
                float selectionStop;

                // Ordered locally so both the rectangle and the highlight test work whichever
                // bound is larger.
                if (this.selectionStart < this.selectionStop)
                {
                    selectionStart = this.selectionStart;
                    selectionStop = this.selectionStop;
                }
                else
                {
                    selectionStart = this.selectionStop;
                    selectionStop = this.selectionStart;
                }

                // Draw area
                SetPenColor(SelectionBackColor);

                // Rectangle covering the full height between the two bounds; with equal bounds it
                // has no width.
                InitTool(Tool.Quads);
                Draw(selectionStart, -1);
                Draw(selectionStart, 1);
                Draw(selectionStop, 1);
                Draw(selectionStop, -1);
                DeinitTool();

                float previousRightPeak = 0;
                float previousLeftPeak = 0;

                InitTool(Tool.Lines);

                // Draw peaks.
                float currentPos = 0;
                float previousPos = 0;
                float leftPeak = 0;
                float rightPeak = 0;
                // Height of one channel band within the total span of 2. Example: 2 channels give
                // 1.0 each, centered at 0.5 and -0.5.
                float peakHeight = 2.0f / peaks.Count;

                for (int j = 0; j < peaks.Count; ++j)
                {
                    for (int i = 0; i < peaks[j].Length; i += 2)
                    {
                        // Each float[] holds interleaved pairs per column, so x runs from 0 at the
                        // first pair to 1 at the last. Example: 6 floats give columns at 0, 0.5
                        // and 1, and a single pair sits at 0. The array length is expected to be
                        // even.
                        currentPos = peaks[j].Length > 2 ? (float)i / (peaks[j].Length - 2) : 0;
                        // Bounds are inclusive; each column picks its colour on its own.
                        if (currentPos >= selectionStart && currentPos <= selectionStop)
                            SetPenColor(SelectedWaveColor);
                        else
                            SetPenColor(WaveColor);

                        // Scales a value by 1/channel count and shifts it to band j's center.
                        // Example: 2 channels, j = 1, value 0.8 gives 0.4 + 1 - 0.5 - 1 = -0.1, so
                        // a value of ±1 reaches the band's edges at 0 and -1.
                        leftPeak = peaks[j][i] / peaks.Count + 1 - peakHeight / 2 - peakHeight * j;
                        rightPeak = peaks[j][i + 1] / peaks.Count + 1 - peakHeight / 2 - peakHeight * j;

                        // Points are issued in pairs: a vertical stroke from the column's first
                        // value to its second.
                        Draw(currentPos, leftPeak);
                        Draw(currentPos, rightPeak);

                        // x = 0 marks the first column of each channel, which has no predecessor.
                        // Skipping it also stops the previous channel's last column from being
                        // joined across bands, since the previous values are not reset between
                        // channels.
                        if (currentPos != 0)
                        {
                            // Joins the previous column's second value to this one, so
                            // neighbouring strokes connect.
                            Draw(previousPos, previousRightPeak);
                            Draw(currentPos, rightPeak);

                            // When neighbouring strokes do not overlap vertically, an extra
                            // diagonal bridges the gap on whichever side it lies.
                            if (previousLeftPeak > rightPeak)
                            {
                                Draw(previousPos, previousLeftPeak);
                                Draw(currentPos, rightPeak);
                            }

                            if (previousRightPeak < leftPeak)
                            {
                                Draw(previousPos, previousRightPeak);
                                Draw(currentPos, leftPeak);
                            }

                        }

                        previousPos = currentPos;
                        previousLeftPeak = leftPeak;
                        previousRightPeak = rightPeak;
                    }
                }

                DeinitTool();

                // Draw borders.
                SetPenColor(Color.Black);

                InitTool(Tool.Lines);
                // Draws Count-1 separators at the boundaries between bands. Example: 2 channels
                // give one line at y 0.
                for (int i = 0; i < peaks.Count - 1; i++)
                {
                    Draw(0, 1 - peakHeight - peakHeight * i);
                    Draw(1, 1 - peakHeight - peakHeight * i);
                }
                DeinitTool();

                // Draw axis.
                SetPenColor(Color.DimGray);

                InitTool(Tool.Lines);
                // One line per channel at the band center, the zero level of that channel.
                for (int i = 0; i < peaks.Count; i++)
                {
                    Draw(0, 1 - peakHeight / 2 - peakHeight * i);
                    Draw(1, 1 - peakHeight / 2 - peakHeight * i);
                }
                DeinitTool();

                DeinitDrawing();

                #endregion
            }

            #endregion

            #region Methods.

            /// <summary>
            /// Stores the caller's list itself, so later changes to it appear on the next repaint.
            /// A null list is ignored and the previous data stays.
            /// </summary>
            public void DrawPeaks(List<float[]> peaks)
            {
                if (peaks == null)
                    return;
                this.peaks = peaks;
                Invalidate();
            }

            /// <summary>
            /// Unlike the other overload, this stores null as given, and WaveColor stays changed
            /// for later paints.
            /// </summary>
            public void DrawPeaks(List<float[]> peaks, Color waveColor)
            {
                this.peaks = peaks;
                WaveColor = waveColor;
                Invalidate();
            }

            /// <summary>
            /// Keeps the current selection colours.
            /// </summary>
            public void DrawSelection(float selectionStart, float selectionStop)
            {
                DrawSelection(selectionStart, selectionStop, SelectedWaveColor, SelectionBackColor);
            }

            /// <summary>
            /// Stores the smaller bound as start and the larger as stop, each clamped to 0..1.
            /// Example: (0.8, -0.2) gives start 0 and stop 0.8. The colours stay for later calls to
            /// the short overload.
            /// </summary>
            public void DrawSelection(float selectionStart, float selectionStop, Color selectedWaveColor, Color selectionBackColor)
            {
                this.selectionStart = Math.Min(selectionStart, selectionStop);
                if (this.selectionStart < 0)
                    this.selectionStart = 0;
                else if (this.selectionStart > 1)
                    this.selectionStart = 1;

                this.selectionStop = Math.Max(selectionStart, selectionStop);
                if (this.selectionStop < 0)
                    this.selectionStop = 0;
                else if (this.selectionStop > 1)
                    this.selectionStop = 1;

                SelectedWaveColor = selectedWaveColor;
                SelectionBackColor = selectionBackColor;

                Invalidate();
            }

            /// <summary>
            /// Collapses the selection to zero width at x 0.
            /// </summary>
            public void ResetSelection()
            {
                selectionStart = 0;
                selectionStop = 0;
                Invalidate();
            }

            #endregion

            #region Event handling.

            #region Selection.

            /// <summary>
            /// Drag state. The flag is set by a left press and cleared on release. The raw
            /// fractions may fall outside 0..1 when the pointer leaves the control, and
            /// DrawSelection clamps them.
            /// </summary>
            bool waveCanvasMouseSelection;
            float waveCanvasMouseSelectionStart;
            float waveCanvasMouseSelectionStop;

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                // A pixel becomes a fraction of Width-1, so the last pixel column maps to 1.
                // Example: Width 801 and X 400 give 0.5.
                if (e.Button == MouseButtons.Left && e.X < Width)
                {
                    waveCanvasMouseSelectionStart = ((float)e.X) / (Width - 1);
                    waveCanvasMouseSelectionStop = ((float)e.X) / (Width - 1);
                    waveCanvasMouseSelection = true;

                    // The press alone shows an empty selection at the click point.
                    DrawSelection(waveCanvasMouseSelectionStart, waveCanvasMouseSelectionStop);
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                // Windows Forms captures the mouse on press, so moves outside the control still
                // arrive while the button is held.
                if (e.Button == MouseButtons.Left && waveCanvasMouseSelection)
                {
                    waveCanvasMouseSelectionStop = ((float)e.X) / (Width - 1);

                    DrawSelection(waveCanvasMouseSelectionStart, waveCanvasMouseSelectionStop);
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (e.Button == MouseButtons.Left && waveCanvasMouseSelection)
                {
                    waveCanvasMouseSelection = false;
                    // A press and release at the same position raises no event; the empty
                    // selection from the press stays.
                    if (waveCanvasMouseSelectionStart != waveCanvasMouseSelectionStop)
                    {
                        DrawSelection(waveCanvasMouseSelectionStart, waveCanvasMouseSelectionStop);
                        if (FragmentSelection != null)
                            FragmentSelection(this, EventArgs.Empty);
                    }
                }
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Time ruler under the waveform: ticks at round time steps with labels, a light-gray fill
        /// up to the cursor, and seeking by clicking or dragging.
        /// </summary>
        internal class AxisCanvas : PictureBox
        {
            #region Properties.

            /// <summary>
            /// Fraction of the width, kept in 0..1 by DrawCursor.
            /// </summary>
            float cursorPosition;

            DateTime start;
            TimeSpan duration;
            /// <summary>
            /// Custom DateTime format string for labels; painting stops early when it is empty or
            /// the duration is zero.
            /// </summary>
            string timeFormat;

            readonly Font font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            /// <summary>
            /// Candidate tick intervals in seconds, in rising order; OnPaint takes the first one
            /// wide enough to hold a label.
            /// </summary>
            readonly double[] largeTimeSteps = { 1, 5, 10, 30, 60, 300, 600, 1800, 3600, 18000, 36000, 180000 };

            bool seeking;

            public float CursorPosition
            {
                get { return cursorPosition; }
            }

            #region Events.

            /// <summary>
            /// Raised on each press and each drag move; handlers read CursorPosition.
            /// </summary>
            public EventHandler Seeking;

            #endregion

            #endregion

            public AxisCanvas()
            {
                // ResizeRedraw repaints the whole control on resize, since every tick position
                // depends on the width.
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.White;
                Height = 20;
            }

            #region Painting.

            /// <summary>
            /// Refresh repaints at once rather than waiting, as Invalidate would.
            /// </summary>
            public void DrawAxis(DateTime start, TimeSpan duration, string format)
            {
                this.start = start;
                this.duration = duration;
                this.timeFormat = format;

                Refresh();
            }

            /// <summary>
            /// Clamps to 0..1; example: 1.3 becomes 1 and -0.2 becomes 0.
            /// </summary>
            public void DrawCursor(float cursorPosition)
            {
                if (cursorPosition < 0)
                    this.cursorPosition = 0;
                else if (cursorPosition > 1)
                    this.cursorPosition = 1;
                else
                    this.cursorPosition = cursorPosition;

                Refresh();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                if (duration == TimeSpan.Zero || timeFormat == string.Empty)
                    return;

                e.Graphics.FillRectangle(Brushes.LightGray, 0, 0, cursorPosition * (Width - 1), Height);
                e.Graphics.DrawLine(Pens.Black, 0, 0, Width - 1, 0);

                // Estimates the widest label by formatting 23:00 on DateTime's minimum date, then
                // adds 25% for spacing.
                SizeF maxSize = e.Graphics.MeasureString(new DateTime().Date.AddHours(23).ToString(timeFormat), font);
                maxSize.Width *= 1.25f;
                int stepCount = 1;
                double bestFit = Width - 1;
                double durationPerPixel = duration.TotalSeconds / (Width - 1);
                // Picks the first step longer than one label's width in seconds. Example: 800 px
                // for 3600 s gives 4.5 s/px; a 60 px label covers 270 s, so the step is 300 s and
                // stepCount is 12. If no step fits, stepCount stays 1 and bestFit keeps its
                // initial value.
                foreach (double timeStep in largeTimeSteps)
                    if (maxSize.Width * durationPerPixel < timeStep)
                    {
                        bestFit = timeStep;
                        stepCount = (int)(duration.TotalSeconds / timeStep);
                        if (stepCount == 0)
                            stepCount = 1;
                        break;
                    }

                // First tick is the start's time of day rounded up to a whole step. Example:
                // 10:03:20 is 36200 s, 36200/300 rounds up to 121, so the tick is 10:05:00, drawn
                // 100/4.5 ≈ 22 px in.
                DateTime timeMarker = start.Date.AddSeconds(((int)Math.Ceiling(start.TimeOfDay.TotalSeconds / bestFit)) * bestFit);
                float currentPosition = (float)((timeMarker - start).TotalSeconds / durationPerPixel);

                // Draws stepCount+1 ticks, so the last interval is covered even though the first
                // tick is shifted right.
                for (float i = 0; i < stepCount + 1; i++)
                {
                    e.Graphics.DrawLine(Pens.Black, currentPosition, 0, currentPosition, 3);
                    string title = timeMarker.ToString(timeFormat);
                    SizeF size = e.Graphics.MeasureString(title, font);
                    RectangleF rect = new RectangleF(new PointF(currentPosition, 3), size);
                    // A label is drawn only when it fits entirely; the tick mark is always drawn.
                    if (rect.Right < Width)
                        e.Graphics.DrawString(title, font, Brushes.Black, rect);
                    timeMarker = timeMarker.AddSeconds(bestFit);
                    currentPosition += (float)(bestFit / durationPerPixel);
                }
            }

            #endregion

            #region Event handling.

            #region Seeking.

            /// <summary>
            /// A left press starts seeking, moves the cursor to the pointer and notifies at once.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);

                if (e.Button == MouseButtons.Left && e.X <= Width)
                {
                    seeking = true;
                    DrawCursor((float)e.X / (Width - 1));
                    if (Seeking != null)
                        Seeking(this, EventArgs.Empty);
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);

                if (e.Button == MouseButtons.Left && seeking)
                {
                    // DrawCursor clamps positions past either end while dragging.
                    DrawCursor((float)e.X / (Width - 1));
                    if (Seeking != null)
                        Seeking(this, EventArgs.Empty);
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);

                if (e.Button == MouseButtons.Left && seeking)
                    seeking = false;
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Menu bar with File and Edit menus. The Edit menu stays open after an item click so its
        /// toggles and sliders can be set together.
        /// </summary>
        internal class MainMenu : MenuStrip
        {
            public readonly ToolStripMenuItem FileMenu;
            public readonly ToolStripMenuItem EditMenu;
            public readonly ToolStripMenuItem HelpMenu;

            public readonly ToolStripMenuItem OpenFileItem;
            public readonly ToolStripMenuItem SaveFileItem;
            public readonly ToolStripMenuItem FilePropertiesItem;
            public readonly ToolStripMenuItem ExitItem;

            public readonly ToolStripMenuItem ToMonoItem;
            public readonly ToolStripMenuItem nrItem;
            public readonly ToolStripMenuItem agcItem;

            public readonly TrackBar nrTrackBar;
            public readonly TrackBar agcTrackBar;

            public MainMenu()
            {
                FileMenu = new ToolStripMenuItem(Program.resources.localizedStrings["V_File"]);

                OpenFileItem = new ToolStripMenuItem(Program.resources.localizedStrings["V_Open"]);
                FileMenu.DropDownItems.Add(OpenFileItem);
                
                SaveFileItem = new ToolStripMenuItem(Program.resources.localizedStrings["V_Save"]);
                FileMenu.DropDownItems.Add(SaveFileItem);

                FilePropertiesItem = new ToolStripMenuItem(Program.resources.localizedStrings["V_FileProperties"]);
                FileMenu.DropDownItems.Add(FilePropertiesItem);

                FileMenu.DropDownItems.Add(new ToolStripSeparator());
                ExitItem = new ToolStripMenuItem(Program.resources.localizedStrings["V_Exit"]);
                FileMenu.DropDownItems.Add(ExitItem);

                Items.Add(FileMenu);

                EditMenu = new ToolStripMenuItem(Program.resources.localizedStrings["V_Edit"]);
                // Only closing caused by an item click is cancelled; clicking outside or pressing
                // Escape still closes. Invalidate repaints the toggled check marks.
                EditMenu.DropDown.Closing += delegate(object sender, ToolStripDropDownClosingEventArgs e)
                    {
                        if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                        {
                            e.Cancel = true;
                            ((ToolStripDropDownMenu)sender).Invalidate();
                        }
                    };

                ToMonoItem = new ToolStripMenuItem(Program.resources.localizedStrings["V_MixAllChannels"]);
                // CheckOnClick flips Checked on each click, so the menu itself holds the on/off
                // state.
                ToMonoItem.CheckOnClick = true;
                EditMenu.DropDownItems.Add(ToMonoItem);

                nrItem = new ToolStripMenuItem(Program.resources.localizedStrings["V_RemoveNoise"]);
                nrItem.CheckOnClick = true;

                nrTrackBar = new TrackBar();
                // Range 0..10; the autogain slider keeps the track bar's default range.
                nrTrackBar.Maximum = 10;
                nrTrackBar.Size = new Size(150, 14);
                ToolStripControlHost nrTrackBarHost = new ToolStripControlHost(nrTrackBar);
                nrTrackBarHost.Padding = new Padding(2);
                nrTrackBarHost.AutoSize = true;

                // Each option item gets a submenu holding its slider, which opens when the item is
                // hovered.
                ToolStripDropDown nrDropDown = new ToolStripDropDown();
                nrDropDown.Items.Add(nrTrackBarHost);
                nrItem.DropDown = nrDropDown;

                EditMenu.DropDownItems.Add(nrItem);
                
                agcItem = new ToolStripMenuItem(Program.resources.localizedStrings["V_Autogain"]);
                agcItem.CheckOnClick = true;

                agcTrackBar = new TrackBar();
                agcTrackBar.Size = new Size(150, 14);
                ToolStripControlHost agcTrackBarHost = new ToolStripControlHost(agcTrackBar);
                agcTrackBarHost.Padding = new Padding(2);
                agcTrackBarHost.AutoSize = true;
                
                ToolStripDropDown agcDropDown = new ToolStripDropDown();
                agcDropDown.Items.Add(agcTrackBarHost);
                agcItem.DropDown = agcDropDown;
                
                EditMenu.DropDownItems.Add(agcItem);

                Items.Add(EditMenu);
            }
        }

        /// <summary>
        /// Fixed-size dialog listing property/value rows. View creates a single instance, so rows
        /// added with AddProperty persist across showings unless Table.Items is cleared.
        /// </summary>
        internal class PropertyDialog : Form
        {
            public Button CloseButton;
            public ListView Table;

            public PropertyDialog()
            {
                ClientSize = new Size(359, 276);

                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowIcon = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterScreen;
                Text = Program.resources.localizedStrings["V_FileProperties"];

                Table = new ListView();
                ColumnHeader columnProperty = new ColumnHeader();
                columnProperty.Text = Program.resources.localizedStrings["V_Property"];
                columnProperty.Width = 140;
                ColumnHeader columnValue = new ColumnHeader();
                columnValue.Text = Program.resources.localizedStrings["V_Value"];
                columnValue.Width = 180;
                Table.Columns.Add(columnProperty);
                Table.Columns.Add(columnValue);
                Table.FullRowSelect = true;
                Table.HeaderStyle = ColumnHeaderStyle.Nonclickable;
                Table.Location = new Point(12, 12);
                Table.MultiSelect = false;
                Table.TabIndex = 1;
                Table.ShowItemToolTips = true;
                Table.Size = new Size(335, 223);
                Table.UseCompatibleStateImageBehavior = false;
                Table.View = System.Windows.Forms.View.Details;
                Controls.Add(Table);

                CloseButton = new Button();
                CloseButton.Text = Program.resources.localizedStrings["V_Close"];
                CloseButton.Location = new Point(272, 241);
                CloseButton.Size = new Size(75, 23);
                CloseButton.TabIndex = 0;
                // If the dialog was shown with ShowDialog, Close hides it rather than disposing
                // it, so it can be shown again.
                CloseButton.Click += delegate { Close(); };
                Controls.Add(CloseButton);
            }

            /// <summary>
            /// Appends one row; duplicates are not checked.
            /// </summary>
            public void AddProperty(string property, string value)
            {
                ListViewItem item = new ListViewItem(property);
                item.SubItems.Add(value);
                Table.Items.Add(item);
            }
        }

        /// <summary>
        /// Top-level window that restores its size and maximized state from settings when created
        /// and saves them when closing.
        /// </summary>
        internal class MainForm : Form
        {
            public ContextMenuStrip selectionMenu;
            public ToolStripMenuItem openInNewWindowItem;

            public MainForm()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                MinimumSize = new Size(800, 300);
                Icon = Program.resources.mainFormIcon;
                Text = "";

                // Missing settings fall back to not maximized and the 800x300 minimum size.
                if ((bool)Program.resources.settings.tryGetValue("viewIsMaximized", typeof(bool), false))
                    WindowState = FormWindowState.Maximized;
                Size = new Size((int)Program.resources.settings.tryGetValue("viewWidth", typeof(int), MinimumSize.Width),
                                (int)Program.resources.settings.tryGetValue("viewHeight", typeof(int), MinimumSize.Height));

                selectionMenu = new ContextMenuStrip();
                openInNewWindowItem = new ToolStripMenuItem(Program.resources.localizedStrings["V_OpenInNewWindow"]);
                selectionMenu.Items.Add(openInNewWindowItem);
            }

            /// <summary>
            /// Saves values as strings. In Normal state the current Size is used; otherwise
            /// RestoreBounds supplies the size before maximizing. Example: maximized, last restored
            /// at 1000x600, saves "True", 1000 and 600.
            /// </summary>
            protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
            {
                base.OnClosing(e);

                Program.resources.settings["viewIsMaximized"] = (WindowState == FormWindowState.Maximized).ToString();
                Size size = (WindowState == FormWindowState.Normal) ? Size : RestoreBounds.Size;
                Program.resources.settings["viewWidth"] = size.Width.ToString();
                Program.resources.settings["viewHeight"] = size.Height.ToString();
            }
        }

        public readonly FileDialogs fileDialogs = new FileDialogs();
        public readonly StatusLabel statusLabel = new StatusLabel();
        public readonly PlaybackControl playbackControl = new PlaybackControl();
        public readonly WaveCanvas waveCanvas = new WaveCanvas();
        public readonly AxisCanvas axisCanvas = new AxisCanvas();
        public readonly MainMenu mainMenu = new MainMenu();
        public readonly PropertyDialog propertyDialog = new PropertyDialog();
        public readonly MainForm mainForm = new MainForm();

        /// <summary>
        /// Wires every control to the delegate and builds the layout. The delegate is stored first,
        /// and the controls exist already because the field initializers run before this body.
        /// </summary>
        public View(ViewDelegate viewDelegate)
        {
            this.viewDelegate = viewDelegate;

            #region Setup views.

            #region Splash.

            // Splash fields belong to the Common.View base.
            splash.color = Color.FromArgb(251, 204, 111);
            splash.company = Program.resources.localizedStrings["V_Minolio"];

            // Version data is read from EdicSuite.exe in the application directory, not from this
            // assembly; GetVersionInfo throws FileNotFoundException if that file is absent.
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Path.Combine(Program.resources.applicationDirectoryPath, "EdicSuite.exe"));
            splash.product = version.ProductName;
            splash.version = Program.resources.localizedStrings["V_Version"] + " " + version.ProductVersion;
            splash.about = string.Format("{0}\n{1}", Program.resources.localizedStrings["M_Credits"],
                                    Program.resources.localizedStrings["M_Copyright"]);

            #endregion

            #region Main form.

            mainForm.Shown += viewDelegate.viewDidFirstAppear;
            mainForm.FormClosing += viewDelegate.viewWillDeinit;
            mainForm.KeyDown += viewDelegate.viewGotKeyDownEvent;

            mainMenu.OpenFileItem.Click += viewDelegate.viewGotClickEvent;
            mainMenu.SaveFileItem.Click += viewDelegate.viewGotClickEvent;
            mainMenu.FilePropertiesItem.Click += viewDelegate.viewGotClickEvent;
            mainMenu.ExitItem.Click += viewDelegate.viewGotClickEvent;

            mainMenu.ToMonoItem.Click += viewDelegate.viewGotClickEvent;
            mainMenu.nrItem.Click += viewDelegate.viewGotClickEvent;
            mainMenu.nrTrackBar.ValueChangedByMouse += viewDelegate.viewDidChanged;
            mainMenu.agcItem.Click += viewDelegate.viewGotClickEvent;
            mainMenu.agcTrackBar.ValueChangedByMouse += viewDelegate.viewDidChanged;

            // Windows Forms docks controls in reverse order of addition, so playbackControl takes
            // the bottom edge, axisCanvas sits above it, the menu takes the top, and waveCanvas
            // fills what is left.
            waveCanvas.Dock = DockStyle.Fill;
            mainForm.Controls.Add(waveCanvas);

            mainForm.Controls.Add(mainMenu);

            axisCanvas.Dock = DockStyle.Bottom;
            mainForm.Controls.Add(axisCanvas);

            playbackControl.Dock = DockStyle.Bottom;
            mainForm.Controls.Add(playbackControl);

            #endregion

            #region Files.

            // A handler can cancel FileOk to keep a dialog open.
            fileDialogs.openFileDialog.FileOk += viewDelegate.viewWillChanged;
            fileDialogs.saveFileDialog.FileOk += viewDelegate.viewWillChanged;

            #endregion

            #region Player.

            playbackControl.positionIndicator.Click += viewDelegate.viewGotClickEvent;
            playbackControl.moveToStartButton.Click += viewDelegate.viewGotClickEvent;
            playbackControl.backwardButton.Click += viewDelegate.viewGotClickEvent;
            playbackControl.playPauseButton.Click += viewDelegate.viewGotClickEvent;
            playbackControl.forwardButton.Click += viewDelegate.viewGotClickEvent;
            playbackControl.moveToEndButton.Click += viewDelegate.viewGotClickEvent;
            // The playback sliders use ValueChangingByMouse, whereas the menu sliders above use
            // ValueChangedByMouse.
            playbackControl.volumeTrackBar.ValueChangingByMouse += viewDelegate.viewDidChanged;
            playbackControl.autoPauseTrackBar.ValueChangingByMouse += viewDelegate.viewDidChanged;
            axisCanvas.Seeking += viewDelegate.viewDidChanged;

            #endregion

            #region WaveCanvas.

            waveCanvas.FragmentSelection += viewDelegate.viewDidChanged;

            #endregion

            #region Status label.

            // Making the label a child of waveCanvas triggers OnParentChanged, which centers it
            // over the canvas.
            waveCanvas.Controls.Add(statusLabel);

            #endregion

            #region Context menu.

            mainForm.openInNewWindowItem.Click += viewDelegate.viewGotClickEvent;

            #endregion

            #endregion
        }
    }
}
