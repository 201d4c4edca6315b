/*
 * Connects the view and the model. View events come in through the ViewDelegate methods and become
 * calls on Program.model. Model callbacks, which may come from worker threads, are passed to the
 * main form with BeginInvoke or shouldExecute before any control is touched. Stream positions
 * count interleaved samples, so one second is SampleRate × Channels units, and every seek is
 * offset from the active region's index. After a load the pause detector runs, and when it
 * finishes the peaks builder starts. Any change to mono output, noise reduction or AGC aborts the
 * peaks builder, resets the file-stream processors and restarts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using Minolio.Common;
//For view
using static Minolio.EdicPlayer.View;


namespace Minolio.EdicPlayer {
	internal class Controller : ViewDelegate, Model.ModelDelegate {
		/// <summary>
		/// When true and the file has an origination date, times show as wall-clock times. When
		/// false, they show as elapsed time from zero. Clicking the position indicator toggles it.
		/// </summary>
		private bool absoluteTimeMode = true;
		/// <summary>
		/// Time in milliseconds that modelOnLoop sleeps after each tick. The same amount is passed
		/// to autoPauseControl.UpdateProgress, so the two stay in step.
		/// </summary>
		public readonly int syncInterval = 100;
		/// <summary>
		/// Limits waveform redraws while peaks are still being built: at most one DrawPeaks every
		/// 0.2 s.
		/// </summary>
		private DateTime previousPeaksUpdateTime = DateTime.Now;
		private TimeSpan peaksUpdatePeriod = TimeSpan.FromSeconds(0.2);
		public Controller() {}


		#region Common.

		/// <summary>
		/// Converts a shift in seconds into interleaved sample units. For example, at 44100 Hz
		/// stereo a shift of -5 moves the position by -441000.
		/// </summary>
		public void ShiftPosition( double shift ) {
			long newPosition = Program.model.audioOutputStream.Position + ( long )( shift * Program.model.audioInfo.SampleRate * Program.model.audioInfo.Channels );
			// A position before the active region is clamped to its first sample.
			if( newPosition < Program.model.audioInfo.ActiveRegionIndex ) {
				newPosition = Program.model.audioInfo.ActiveRegionIndex;
			}
			// A position at or past the end is clamped to the start of the last frame. For
			// example, with index 0, length 1000 and 2 channels, it becomes 998.
			if( newPosition >= Program.model.audioInfo.ActiveRegionIndex + Program.model.audioInfo.ActiveRegionLength ) {
				newPosition = Program.model.audioInfo.ActiveRegionIndex + Program.model.audioInfo.ActiveRegionLength - Program.model.audioInfo.Channels;
			}
			Program.model.audioOutputStream.Position = newPosition;
		}
		/// <summary>
		/// Runs on every loop tick to refresh the position readout, cursor, level meters,
		/// auto-pause status and play/pause icon. The cursor fraction is the position within the
		/// active region: with index 1000, length 4000 and position 3000 it is 0.5.
		/// </summary>
		private void updatePlaybackControl() {
			float pcmPosition = ( float )( Program.model.audioOutputStream.Position - Program.model.audioInfo.ActiveRegionIndex ) / Program.model.audioInfo.ActiveRegionLength;
			if( Program.model.audioInfo.originationDate != null && absoluteTimeMode ) {
				DateTime currentDate = ( DateTime )Program.model.audioInfo.originationDate + TimeSpan.FromSeconds( Program.model.audioPlayer.Seconds );
				Program.view.playbackControl.positionIndicator.Draw( currentDate.ToLongTimeString(), currentDate.ToLongDateString() );
			} else {
				// new DateTime() is midnight of day one, so adding the played seconds and
				// formatting as HH:mm:ss gives elapsed time. It wraps after 24 hours.
				Program.view.playbackControl.positionIndicator.Draw( ( new DateTime() + TimeSpan.FromSeconds( Program.model.audioPlayer.Seconds ) ).ToString( "HH:mm:ss" ), null );
			}
			Program.view.axisCanvas.DrawCursor( pcmPosition );
			Program.view.playbackControl.volumeTrackBar.DrawLevels( Program.model.audioPlayer.LeftLevel, Program.model.audioPlayer.RightLevel );
			Program.view.playbackControl.autoPauseTrackBar.DrawStatus( Program.model.autoPauseControl.Progress, Program.model.autoPauseControl.Paused );
			// The image key is changed only when it differs, because this runs on every tick.
			if( Program.model.audioPlayer.ActivePlaying == true ) {
				if( Program.view.playbackControl.playPauseButton.ImageKey != "pause" ) {
					Program.view.playbackControl.playPauseButton.ImageKey = "pause";
				}
			} else {
				if( Program.view.playbackControl.playPauseButton.ImageKey != "play" ) {
					Program.view.playbackControl.playPauseButton.ImageKey = "play";
				}
			}
		}
		/// <summary>
		/// Fills the properties dialog once after a load. File size is shown in whole KiB, since
		/// the integer division by 1024 drops the remainder.
		/// </summary>
		private void updatePropertyDialog() {
			Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_FileName" ], Path.GetFileName( Program.model.audioInfo.FileName ) );
			Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_FileSize" ], string.Format( Program.resources.localizedStrings[ "F_FileSize" ], ( new FileInfo( Program.model.audioInfo.FileName ) ).Length / 1024 ) );
			Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_Duration" ], ( new DateTime() + TimeSpan.FromSeconds( Program.model.audioInfo.Duration ) ).ToString( "HH:mm:ss" ) );
			if( Program.model.audioInfo.originationDate != null ) {
				DateTime recordStartDate = ( DateTime )Program.model.audioInfo.originationDate;
				DateTime recordStopDate = recordStartDate + TimeSpan.FromSeconds( Program.model.audioInfo.Duration );
				Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_RecordStartDate" ], recordStartDate.ToLongTimeString() + " " + recordStartDate.ToLongDateString() );
				Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_RecordStopDate" ], recordStopDate.ToLongTimeString() + " " + recordStopDate.ToLongDateString() );
			} else {
				Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_RecordStartDate" ], Program.resources.localizedStrings[ "V_Unknown" ] );
				Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_RecordStopDate" ], Program.resources.localizedStrings[ "V_Unknown" ] );
			}
			// Bitrate in kbit/s is file bytes × 8 / duration in seconds / 1000. For example,
			// 1,440,000 bytes over 10 s gives 1152.
			Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_Bitrate" ], string.Format( Program.resources.localizedStrings[ "F_Bitrate" ], ( int )Math.Round( ( new FileInfo( Program.model.audioInfo.FileName ) ).Length * 8 / Program.model.audioInfo.Duration / 1000 ) ) );
			Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_SampleRate" ], string.Format( Program.resources.localizedStrings[ "F_SampleRate" ], Program.model.audioInfo.SampleRate ) );
			Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_BitDepth" ], string.Format( Program.resources.localizedStrings[ "F_BitDepth" ], Program.model.audioInfo.BitDepth ) );
			// One channel shows as mono and two as stereo; any other count is shown as a number.
			Program.view.propertyDialog.AddProperty( Program.resources.localizedStrings[ "V_Channels" ], Program.model.audioInfo.Channels == 1 ? Program.resources.localizedStrings[ "V_Mono" ] : Program.model.audioInfo.Channels == 2 ? Program.resources.localizedStrings[ "V_Stereo" ] : Program.model.audioInfo.Channels.ToString() );
		}
		/// <summary>
		/// Turns the active region's index and length from sample units into time by dividing by
		/// channels and sample rate. For example, index 882000 in a 44100 Hz stereo file is a 10 s
		/// offset.
		/// </summary>
		private void updateTitleAndAxis() {
			TimeSpan indexOffset = TimeSpan.FromSeconds( ( double )Program.model.audioInfo.ActiveRegionIndex / Program.model.audioInfo.Channels / Program.model.audioInfo.SampleRate );
			TimeSpan duration = TimeSpan.FromSeconds( ( double )Program.model.audioInfo.ActiveRegionLength / Program.model.audioInfo.Channels / Program.model.audioInfo.SampleRate );
			// Absolute mode adds that offset to the origination date and puts the date in the
			// title. Relative mode counts from midnight of day one and shows only times.
			if( Program.model.audioInfo.originationDate != null && absoluteTimeMode ) {
				DateTime startDate = ( DateTime )Program.model.audioInfo.originationDate + indexOffset;
				DateTime stopDate = startDate + duration;
				Program.view.mainForm.Text = string.Format( "\"{0}\" [{1} - {2}] {3}", new object[]{ Path.GetFileNameWithoutExtension( Program.model.audioInfo.FileName ), startDate.ToLongTimeString(), stopDate.ToLongTimeString(), startDate.ToLongDateString() } );
				Program.view.axisCanvas.DrawAxis( startDate, duration, "T" );
			} else {
				DateTime startDate = new DateTime() + indexOffset;
				DateTime stopDate = startDate + duration;
				Program.view.mainForm.Text = string.Format( "\"{0}\" [{1} - {2}]", new object[]{ Path.GetFileNameWithoutExtension( Program.model.audioInfo.FileName ), startDate.ToString( "HH:mm:ss" ), stopDate.ToString( "HH:mm:ss" ) } );
				Program.view.axisCanvas.DrawAxis( startDate, duration, "HH:mm:ss" );
			}
		}
		#endregion

		#region View delegate.

		/// <summary>
		/// Runs once when the main form first appears. It loads a file from the command line or
		/// through the open dialog, then sets up the view from the loaded audio.
		/// </summary>
		void ViewDelegate.viewDidFirstAppear( object sender, EventArgs e ) {
			//Splash.
			if( Program.interprocessSynchronizationObject.isNewForCurrentAssembly == true && Program.interprocessSynchronizationObject.isNewForPackage == true ) {
				Program.view.splash.ShowDialog( Program.view.mainForm );
			}

			//Load.
			if( Environment.GetCommandLineArgs().Length > 1 ) {
				try {
					Program.model.LoadWithArguments();
				} catch( FileFormatIsNotSupportedException exception ) {
					Program.log.Warn( exception );
					Program.view.ShowWarning( Program.resources.localizedStrings[ "M_FileFormatException" ] );
					// Nothing more is set up once the form is closed.
					Program.view.mainForm.Close();
					return;
				}
			} else {
				// With no arguments, the open dialog is shown. The load itself happens in
				// viewWillChanged when the dialog raises its cancelable event. Cancelling the
				// dialog closes the form before any audio info is read.
				if( Program.view.fileDialogs.openFileDialog.ShowDialog( Program.view.mainForm ) != DialogResult.OK ) {
					Program.view.mainForm.Close();
					return;
				}
			}
			// These steps need audioInfo, so they come only after a successful load. PlayPause
			// comes last, after the analysis thread has started.
			updateTitleAndAxis();
			Program.view.playbackControl.volumeTrackBar.Value = ( int )( Program.model.audioPlayer.Volume * 100 );
			// Mono files cannot be folded further, so the to-mono item is disabled for them.
			Program.view.mainMenu.ToMonoItem.Enabled = !( Program.model.audioInfo.Channels == 1 );
			updatePropertyDialog();
			Program.model.pauseDetector.RunAsync();
			Program.model.audioPlayer.PlayPause();
		}
		/// <summary>
		/// Keys are routed through PerformClick so that keyboard and mouse share the click handling
		/// in viewGotClickEvent.
		/// </summary>
		void ViewDelegate.viewGotKeyDownEvent( object sender, KeyEventArgs e ) {
			switch( e.KeyCode ) {
				case Keys.Space: Program.view.playbackControl.playPauseButton.PerformClick(); break;
				case Keys.Left: Program.view.playbackControl.backwardButton.PerformClick(); break;
				case Keys.Right: Program.view.playbackControl.forwardButton.PerformClick(); break;
				default: break;
			}
		}
		/// <summary>
		/// Dispatches on which control was clicked.
		/// </summary>
		void ViewDelegate.viewGotClickEvent( object sender, EventArgs e ) {
			if( sender == Program.view.mainMenu.OpenFileItem ) {
				// Starts another copy of this executable with no arguments. That copy takes the
				// open-dialog path in viewDidFirstAppear, in its own window.
				Process openFileProcess = new Process();
				openFileProcess.StartInfo.FileName = Assembly.GetExecutingAssembly().Location;
				openFileProcess.Start();
			} else if( sender == Program.view.mainMenu.SaveFileItem ) {
				if( Program.view.fileDialogs.saveFileDialog.ShowDialog( Program.view.mainForm ) == DialogResult.OK ) {
					//Peaks interact with audio processing - to prevent it we should reset processors.
					foreach( AudioEngine.Components.AudioProcessor audioProcessor in Program.model.audioFileStreamProcessing.AudioProcessors ){ audioProcessor.Reset(); }
					// Saving runs in the background. modelWillStartThread and modelDidEndThread
					// disable and re-enable the menus around it.
					Program.model.audioWriter.RunAsync( Program.view.fileDialogs.saveFileDialog.FileName );
				}
			} else if( sender == Program.view.mainMenu.FilePropertiesItem ) {
				Program.view.propertyDialog.ShowDialog( Program.view.mainForm );
			} else if( sender == Program.view.playbackControl.positionIndicator ) {
				// Only the title and axis are redrawn here; the position readout picks up the new
				// mode on the next loop tick.
				absoluteTimeMode = !absoluteTimeMode;
				updateTitleAndAxis();
			} else if( sender == Program.view.playbackControl.moveToStartButton ) {
				Program.model.audioOutputStream.Position = Program.model.audioInfo.ActiveRegionIndex;
			} else if( sender == Program.view.playbackControl.backwardButton ) {
				ShiftPosition( -5 );
			} else if( sender == Program.view.playbackControl.playPauseButton ) {
				Program.model.audioPlayer.PlayPause();
			} else if( sender == Program.view.playbackControl.forwardButton ) {
				ShiftPosition( 5 );
			} else if( sender == Program.view.playbackControl.moveToEndButton ) {
				Program.model.audioOutputStream.Position = Program.model.audioInfo.ActiveRegionIndex + Program.model.audioInfo.ActiveRegionLength;
			} else if( sender == Program.view.mainForm.openInNewWindowItem ) {
				//Load in new window.
				long activeRegionIndex = Program.model.audioInfo.ActiveRegionIndex + ( long )( Program.view.waveCanvas.SelectionStart * Program.model.audioInfo.ActiveRegionLength );
				long activeRegionLength = ( long )( ( Program.view.waveCanvas.SelectionStop - Program.view.waveCanvas.SelectionStart ) * Program.model.audioInfo.ActiveRegionLength );
				Program.model.Load( Program.model.audioInfo.FileName, activeRegionIndex, activeRegionLength );
				Program.view.waveCanvas.ResetSelection();
			} else if( sender == Program.view.mainMenu.ExitItem ) {
				Program.view.mainForm.Close();
			} else if( sender == Program.view.mainMenu.ToMonoItem ) {
				// One checked state drives DC on both processing chains. Output channels become 1
				// when checked, or the file's own channel count when unchecked.
				Program.model.audioOutputStreamProcessing.DC.Enable = Program.model.audioFileStreamProcessing.DC.Enable = Program.view.mainMenu.ToMonoItem.Checked;
				Program.model.audioInfo.OutputChannels = Program.view.mainMenu.ToMonoItem.Checked ? 1 : Program.model.audioInfo.Channels;
				//Peaks interact with audio processing - to prevent it we should reset processors.
				Program.model.peaksBuilder.Abort();
				foreach( AudioEngine.Components.AudioProcessor audioProcessor in Program.model.audioFileStreamProcessing.AudioProcessors ){ audioProcessor.Reset(); }
				Program.model.peaksBuilder.RunAsync();
			} else if( sender == Program.view.mainMenu.nrItem ) {
				Program.model.audioOutputStreamProcessing.NR.Enable = Program.model.audioFileStreamProcessing.NR.Enable = Program.view.mainMenu.nrItem.Checked;
				// The trackbar shows intensity × 10, so intensity 0.5 shows as 5; unchecking shows
				// 0.
				Program.view.mainMenu.nrTrackBar.Value = Program.view.mainMenu.nrItem.Checked ? ( int )Math.Round( Program.model.audioOutputStreamProcessing.NR.Intensity * 10 ) : 0;
				//Peaks interact with audio processing - to prevent it we should reset processors.
				Program.model.peaksBuilder.Abort();
				foreach( AudioEngine.Components.AudioProcessor audioProcessor in Program.model.audioFileStreamProcessing.AudioProcessors ){ audioProcessor.Reset(); }
				Program.model.peaksBuilder.RunAsync();
			} else if( sender == Program.view.mainMenu.agcItem ) {
				Program.model.audioOutputStreamProcessing.AGC.Enable = Program.model.audioFileStreamProcessing.AGC.Enable = Program.view.mainMenu.agcItem.Checked;
				// The trackbar holds the threshold negated, so a threshold of -20 shows as 20;
				// unchecking shows 0.
				Program.view.mainMenu.agcTrackBar.Value = Program.view.mainMenu.agcItem.Checked ? -( int )Program.model.audioOutputStreamProcessing.AGC.Threshold : 0;
				//Peaks interact with audio processing - to prevent it we should reset processors.
				Program.model.peaksBuilder.Abort();
				foreach( AudioEngine.Components.AudioProcessor audioProcessor in Program.model.audioFileStreamProcessing.AudioProcessors ){ audioProcessor.Reset(); }
				Program.model.peaksBuilder.RunAsync();
			}
		}
		/// <summary>
		/// Handles cancelable events raised before a dialog's choice is accepted. Setting e.Cancel
		/// rejects the choice.
		/// </summary>
		void ViewDelegate.viewWillChanged( object sender, CancelEventArgs e ) {
			if( sender == Program.view.fileDialogs.openFileDialog ) {
				try {
					// An unsupported format is logged and shown, and the choice is rejected
					// instead of being loaded.
					Program.model.Load( Program.view.fileDialogs.openFileDialog.FileName );
				} catch( FileFormatIsNotSupportedException exception ) {
					Program.log.Warn( exception );
					Program.view.ShowWarning( Program.resources.localizedStrings[ "M_FileFormatException" ] );
					e.Cancel = true;
				}
			} else if( sender == Program.view.fileDialogs.saveFileDialog ) {
				// Choosing an existing file asks before overwriting it; any answer other than Yes
				// rejects the choice.
				if( File.Exists( Program.view.fileDialogs.saveFileDialog.FileName ) ) {
					if( Program.view.ShowYesNoWarning( string.Format( Program.resources.localizedStrings[ "M_FileAlreadyExists" ], Program.view.fileDialogs.saveFileDialog.FileName ) ) != DialogResult.Yes ) {
						e.Cancel = true;
					}
				}
			}
		}
		/// <summary>
		/// Applies a changed control value to the model.
		/// </summary>
		void ViewDelegate.viewDidChanged( object sender, EventArgs e ) {
			if( sender == Program.view.playbackControl.volumeTrackBar ) {
				// A trackbar value of 75 becomes volume 0.75.
				Program.model.audioPlayer.Volume = Program.view.playbackControl.volumeTrackBar.Value / 100.0f;
			} else if( sender == Program.view.playbackControl.autoPauseTrackBar ) {
				Program.model.autoPauseControl.AutoPauseDuration = Program.view.playbackControl.autoPauseTrackBar.Value / 100.0f;
			} else if( sender == Program.view.axisCanvas ) {
				// The cursor fraction maps into the active region, just as in
				// updatePlaybackControl.
				Program.model.audioOutputStream.Position = Program.model.audioInfo.ActiveRegionIndex + ( long )( Program.view.axisCanvas.CursorPosition * Program.model.audioInfo.ActiveRegionLength );
			} else if( sender == Program.view.waveCanvas ) {
				// A selection longer than two seconds of samples opens the selection menu; shorter
				// ones are cleared. At 44100 Hz stereo the limit is 176400 units.
				if( ( Program.view.waveCanvas.SelectionStop - Program.view.waveCanvas.SelectionStart ) * Program.model.audioInfo.ActiveRegionLength > 2 * Program.model.audioInfo.SampleRate * Program.model.audioInfo.Channels) {
					Program.view.mainForm.selectionMenu.Show( Control.MousePosition.X, Control.MousePosition.Y );
				} else {
					Program.view.waveCanvas.ResetSelection();
				}
			} else if( sender == Program.view.mainMenu.nrTrackBar ) {
				// A value of 0 turns noise reduction off, unchecks the menu item and leaves the
				// stored intensity as it was. Any other value sets intensity to value / 10, so 7
				// gives 0.7.
				Program.model.audioOutputStreamProcessing.NR.Enable = Program.model.audioFileStreamProcessing.NR.Enable = Program.view.mainMenu.nrItem.Checked = Program.view.mainMenu.nrTrackBar.Value != 0;
				if( Program.view.mainMenu.nrTrackBar.Value != 0 ) {
					Program.model.audioFileStreamProcessing.NR.Intensity = Program.model.audioOutputStreamProcessing.NR.Intensity = Program.view.mainMenu.nrTrackBar.Value / 10.0f;
				}
				//Peaks interact with audio processing - to prevent it we should reset processors.
				Program.model.peaksBuilder.Abort();
				foreach( AudioEngine.Components.AudioProcessor audioProcessor in Program.model.audioFileStreamProcessing.AudioProcessors ){ audioProcessor.Reset(); }
				Program.model.peaksBuilder.RunAsync();
			} else if( sender == Program.view.mainMenu.agcTrackBar ) {
				// A value of 0 turns AGC off. Any other value becomes the negated threshold, so 20
				// gives -20.
				Program.model.audioOutputStreamProcessing.AGC.Enable = Program.model.audioFileStreamProcessing.AGC.Enable = Program.view.mainMenu.agcItem.Checked = Program.view.mainMenu.agcTrackBar.Value != 0;
				if( Program.view.mainMenu.agcTrackBar.Value != 0 ) {
					Program.model.audioFileStreamProcessing.AGC.Threshold = Program.model.audioOutputStreamProcessing.AGC.Threshold = -Program.view.mainMenu.agcTrackBar.Value;
				}
				//Peaks interact with audio processing - to prevent it we should reset processors.
				Program.model.peaksBuilder.Abort();
				foreach( AudioEngine.Components.AudioProcessor audioProcessor in Program.model.audioFileStreamProcessing.AudioProcessors ){ audioProcessor.Reset(); }
				Program.model.peaksBuilder.RunAsync();
			}
		}
		void ViewDelegate.viewWillDeinit( object sender, FormClosingEventArgs e ) {
			// The model is disposed as the form closes.
			Program.model.Dispose();
		}
		#endregion

		#region Model delegate.
		/// <summary>
		/// The calling thread posts the UI refresh with BeginInvoke, then sleeps syncInterval
		/// itself, so each loop pass takes at least about 100 ms.
		/// </summary>
		void Model.ModelDelegate.modelOnLoop( object sender, EventArgs e ) {
			Program.view.mainForm.BeginInvoke(new MethodInvoker(delegate() {
				Program.model.autoPauseControl.UpdateProgress(syncInterval);
				updatePlaybackControl();
				// While peaks are being built, the partial peaks are drawn at most every
				// peaksUpdatePeriod. The final full draw happens in modelDidEndThread.
				if(Program.model.peaksBuilder.IsBusy && DateTime.Now - previousPeaksUpdateTime > peaksUpdatePeriod) {
					Program.view.waveCanvas.DrawPeaks(Program.model.peaksBuilder.Peaks);
					previousPeaksUpdateTime = DateTime.Now;
				}
				// The status label shows one job at a time, in priority order: pause analysis,
				// then peak building, then saving. When none is busy, the label is hidden.
				if(Program.model.pauseDetector.IsBusy) {
					Program.view.statusLabel.Text = string.Format("{0} ...", Program.resources.localizedStrings["V_FileAnalysis"], Program.model.pauseDetector.Progress);
					Program.view.statusLabel.Visible = true;
				} else if(Program.model.peaksBuilder.IsBusy) {
					Program.view.statusLabel.Text = string.Format("{0} {1}%", Program.resources.localizedStrings[ "V_BuildingPeaks" ], Program.model.peaksBuilder.Progress);
					Program.view.statusLabel.Visible = true;
				} else if(Program.model.audioWriter.IsBusy) {
					Program.view.statusLabel.Text = string.Format("{0} {1}%", Program.resources.localizedStrings[ "V_SavingFile" ], Program.model.audioWriter.Progress);
					Program.view.statusLabel.Visible = true;
				} else { 
					Program.view.statusLabel.Text = "";
					Program.view.statusLabel.Visible = false;
				}
			}));
			Thread.Sleep(syncInterval);
		}
		/// <summary>
		/// Disables the controls that would conflict with the worker that is starting. The work is
		/// posted to the form's thread.
		/// </summary>
		void Model.ModelDelegate.modelWillStartThread( object sender, EventArgs e ) {
			Program.view.mainForm.BeginInvoke(new MethodInvoker(delegate(){
				if(sender == Program.model.pauseDetector) {
					Program.view.mainMenu.FilePropertiesItem.Enabled = true;
					Program.view.mainMenu.EditMenu.Enabled = false;
					Program.view.waveCanvas.Enabled = false;
				} else if(sender == Program.model.peaksBuilder) {
					Program.view.mainMenu.SaveFileItem.Enabled = false;
					Program.view.waveCanvas.Enabled = false;
				} else if(sender == Program.model.audioWriter) {
					Program.view.mainMenu.EditMenu.Enabled = false;
					Program.view.mainMenu.SaveFileItem.Enabled = false;
					Program.view.waveCanvas.Enabled = false;
				}
			}));
		}
		void Model.ModelDelegate.modelDidEndThread( object sender, EventArgs e ) {
			// When pause detection ends without being aborted, peak building starts, which chains
			// the two analyses.
			Program.view.shouldExecute(new MethodInvoker(delegate() {
				if(sender == Program.model.pauseDetector) {
					Program.view.mainMenu.EditMenu.Enabled = true;
					if(!Program.model.pauseDetector.Aborting)
						Program.model.peaksBuilder.RunAsync();
				} else if(sender == Program.model.peaksBuilder) {
					// The finished peaks are drawn in full, and saving and selection are enabled
					// again.
					Program.view.waveCanvas.DrawPeaks(Program.model.peaksBuilder.Peaks);
					Program.view.mainMenu.SaveFileItem.Enabled = true;
					Program.view.waveCanvas.Enabled = true;
				} else if(sender == Program.model.audioWriter) {
					Program.view.mainMenu.EditMenu.Enabled = true;
					Program.view.mainMenu.SaveFileItem.Enabled = true;
					Program.view.waveCanvas.Enabled = true;
				}
			}));
		}
		/// <summary>
		/// The exception is logged on the calling thread, and the warning is shown on the form's
		/// thread. The type check is exact, so subclasses such as FileNotFoundException do not
		/// match IOException and are rethrown inside the posted delegate.
		/// </summary>
		void Model.ModelDelegate.modelGotThreadException( object sender, System.Threading.ThreadExceptionEventArgs e ) {
			Program.log.Warn( e.Exception );
			Program.view.mainForm.BeginInvoke(new MethodInvoker( delegate () {
				if( e.Exception.GetType() == typeof( IOException ) ) {
					Program.view.ShowWarning(Program.resources.localizedStrings[ "M_IOException" ]);
				} else if( e.Exception.GetType() == typeof( InsufficientDiskSpaceException ) ) {
					Program.view.ShowWarning( Program.resources.localizedStrings[ "M_InsufficientDiskSpace" ]);
				} else {
					throw e.Exception;
				}
			}));
		}
		#endregion

		#region Application delegate.
		/// <summary>
		/// Shows an error message, then kills the process at once. The kill skips form closing, so
		/// viewWillDeinit and the model's Dispose do not run.
		/// </summary>
		public void applicationGotUnhandledException( Exception e ) {
			// The type check is exact; a subclass of AudioDeviceProblemException gets the generic
			// message.
			if( e.GetType() == typeof( AudioDeviceProblemException ) ) {
				Program.view.ShowError( Program.resources.localizedStrings[ "M_AudioDeviceProblem" ] );
			} else {
				Program.view.ShowError( Program.resources.localizedStrings[ "M_UnhandledException" ] );
			}
			Process.GetCurrentProcess().Kill();
		}
		#endregion
	}
}
