/*
 * Connects the timeline window to the background model by reacting to view events and model thread
 * notifications, and turns queued model events into list view items grouped by day. If another
 * instance is already running, the constructor brings that instance's window forward and kills
 * this process. When the window first appears it starts change notifications and the file
 * searcher. When the searcher ends, the loop starts, and each modelOnLoop call posts
 * updateListView to the UI thread if events are waiting. updateListView drains
 * Program.model.modelEvents under a lock, keeps Program.model.items keyed by path and
 * Program.model.groups keyed by day, and applies visiblePeriod as a filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using static Minolio.Common.WinApi;

namespace Minolio.EdicTimeline
{
  internal class Controller : View.ViewDelegate, Model.ModelDelegate
  {
    /// <summary>
    /// Length of the window, ending now, whose recordings are shown. TimeSpan.MaxValue means no
    /// filter and is tested separately in updateListView, because DateTime.Now minus
    /// TimeSpan.MaxValue would throw.
    /// </summary>
    private TimeSpan visiblePeriod = TimeSpan.MaxValue;

    /// <summary>
    /// When this assembly is already running in another process, this restores and focuses the
    /// first other process with the same name, then kills the current one, so the constructor does
    /// not return in that case.
    /// </summary>
    public Controller()
    {
      if (!Program.interprocessSynchronizationObject.isNewForCurrentAssembly)
      {
        Program.log.Error("Multiprocess error.");

        try
        {
          foreach (var process in System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName))
          {
            if (process.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
            {
              User32.ShowWindow(process.MainWindowHandle.ToInt32(), User32.SW_RESTORE);
              User32.SetForegroundWindow(process.MainWindowHandle.ToInt32());

              break;
            }
          }
        }
        catch {}

        System.Diagnostics.Process.GetCurrentProcess().Kill();
      }
    }

    /// <summary>
    /// Kill ends the process without closing the form, so viewWillDeinit and the settings saved in
    /// MainForm.OnClosing are skipped.
    /// </summary>
    public void applicationGotUnhandledException(Exception e)
    {
      Program.view.ShowError(Program.resources.localizedStrings["M_UnhandledException"]);
      System.Diagnostics.Process.GetCurrentProcess().Kill();
    }

    void View.ViewDelegate.viewDidFirstAppear(object sender, EventArgs e)
    {
      // The modal splash appears only for the first instance of both this assembly and the
      // package.
      if (Program.interprocessSynchronizationObject.isNewForCurrentAssembly && Program.interprocessSynchronizationObject.isNewForPackage)
      {
        Program.view.splash.ShowDialog(Program.view.mainForm);
      }

      // If recordings are already listed, the user is asked before searching. OK clears the list,
      // so the status label shows the searching message. Cancel keeps the list, so it shows the
      // loading message instead.
      if (Program.resources.fileList.Count != 0)
      {
        if (MessageBox.Show(Program.view.mainForm, Program.resources.localizedStrings["M_StartingSearch"], Program.resources.localizedStrings["V_Warning"], MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK)
        {
          Program.resources.fileList.Clear();
        }
      }

      // Notifications are switched on before the search starts, so changes made while it runs are
      // reported as well.
      Program.model.fileSystemNotifier.EnableRaisingEvents = true;
      Program.model.fileSearcher.RunAsync();
    }

    void View.ViewDelegate.viewGotKeyDownEvent(object sender, KeyEventArgs e)
    {
      // Delete reuses the trash menu action, including its check for a non-empty selection.
      if (sender == Program.view.listView && e.KeyCode == Keys.Delete)
      {
        Program.view.contextMenu.moveToTrashItem.PerformClick();
      }
    }

    /// <summary>
    /// Renames the file on disk from the label the user typed, which excludes the extension. The
    /// edit is cancelled first and only accepted after the move succeeds, so a failed rename leaves
    /// the old label. A null label, meaning the edit was cancelled, and an empty label both return
    /// silently. Only the label changes here; the item's Name and its key in items change when
    /// updateListView processes the FileRenamed event.
    /// </summary>
    void View.ViewDelegate.viewWillEditLabel(object sender, LabelEditEventArgs e)
    {
      e.CancelEdit = true;

      if (e.Label == null || e.Label == string.Empty)
      {
        return;
      }

      if (e.Label.IndexOfAny(Path.GetInvalidPathChars()) != -1 || e.Label.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
      {
        Program.view.ShowWarning(Program.resources.localizedStrings["M_NameContainsInvalidChars"]);
        return;
      }

      string pathOld = Program.view.listView.Items[e.Item].Name;
      // The original extension is appended again, e.g. C:\rec\a.wav with label b becomes
      // C:\rec\b.wav.
      string pathNew = Path.Combine(Path.GetDirectoryName(pathOld), e.Label) + Path.GetExtension(pathOld);

      try
      {
        // Any failure, such as an existing target or a locked file, ends in the generic warning
        // below.
        File.Move(pathOld, pathNew);
        e.CancelEdit = false;
      }
      catch (Exception)
      {
        Program.view.ShowWarning(Program.resources.localizedStrings["M_NameIsNotAllowed"]);
      }
    }

    void View.ViewDelegate.viewWillPopupContextMenu(object sender, EventArgs e)
    {
      // Single-file actions need exactly one selected item, while trash accepts any non-empty
      // selection, so with nothing selected all five items are hidden.
      Program.view.contextMenu.openFileItem.Visible = Program.view.listView.SelectedItems.Count == 1;
      Program.view.contextMenu.openFileWithItem.Visible = Program.view.listView.SelectedItems.Count == 1;
      Program.view.contextMenu.showInExplorerItem.Visible = Program.view.listView.SelectedItems.Count == 1;
      Program.view.contextMenu.renameFileItem.Visible = Program.view.listView.SelectedItems.Count == 1;
      Program.view.contextMenu.moveToTrashItem.Visible = Program.view.listView.SelectedItems.Count > 0;
    }

    /// <summary>
    /// Dispatches on the sender. Toolbar buttons arrive here as the clicked ToolBarButton through
    /// the lambda in View. ToolBar.OnButtonClick updates Pushed only after this handler runs, so
    /// Pushed still shows the old state and clicking the active filter does nothing.
    /// </summary>
    void View.ViewDelegate.viewGotClickEvent(object sender, EventArgs e)
    {
      if (sender == Program.view.toolBar.allButton && !(sender as ToolBarButton).Pushed)
      {
        visiblePeriod = TimeSpan.MaxValue;
        updateListView();
      }
      else if (sender == Program.view.toolBar.yearButton && !(sender as ToolBarButton).Pushed)
      {
        // Periods are fixed day counts: 365, 30, 7 and 1.
        visiblePeriod = new TimeSpan(365, 0, 0, 0);
        updateListView();
      }
      else if (sender == Program.view.toolBar.monthButton && !(sender as ToolBarButton).Pushed)
      {
        visiblePeriod = new TimeSpan(30, 0, 0, 0);
        updateListView();
      }
      else if (sender == Program.view.toolBar.weekButton && !(sender as ToolBarButton).Pushed)
      {
        visiblePeriod = new TimeSpan(7, 0, 0, 0);
        updateListView();
      }
      else if (sender == Program.view.toolBar.dayButton && !(sender as ToolBarButton).Pushed)
      {
        visiblePeriod = new TimeSpan(1, 0, 0, 0);
        updateListView();
      }
      else if (sender == Program.view.contextMenu.openFileItem)
      {
        if (Program.view.listView.SelectedItems.Count == 1)
        {
          string path = Program.view.listView.SelectedItems[0].Name;

          if (path != null)
          {
            // Opens the recording in EdicPlayer.exe from this assembly's folder, passing the
            // quoted path and running it in the file's folder.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "EdicPlayer.exe")) { Arguments = string.Format("\"{0}\"", path), WorkingDirectory = Path.GetDirectoryName(path) });
          }
        }
      }
      else if (sender == Program.view.contextMenu.openFileWithItem)
      {
        if (Program.view.listView.SelectedItems.Count == 1)
        {
          string path = Program.view.listView.SelectedItems[0].Name;

          if (path != null)
          {
            // Shows the Windows Open With dialog for the file through shell32.
            System.Diagnostics.Process.Start("rundll32.exe", string.Format("shell32.dll, OpenAs_RunDLL {0}", path));
          }
        }
      }
      else if (sender == Program.view.contextMenu.showInExplorerItem)
      {
        if (Program.view.listView.SelectedItems.Count == 1)
        {
          string path = Program.view.listView.SelectedItems[0].Name;

          if (path != null)
          {
            // Explorer opens the containing folder with the file selected.
            System.Diagnostics.Process.Start("explorer.exe", string.Format("/select, \"{0}\"", path));
          }
        }
      }
      else if (sender == Program.view.contextMenu.renameFileItem)
      {
        if (Program.view.listView.SelectedItems.Count == 1)
        {
          // Starts an in-place rename; the result reaches viewWillEditLabel through
          // AfterLabelEdit.
          Program.view.listView.SelectedItems[0].BeginEdit();
        }
      }
      else if (sender == Program.view.contextMenu.moveToTrashItem)
      {
        if (Program.view.listView.SelectedItems.Count > 0)
        {
          // SHFileOperation expects each path to end with a null character and the whole list to
          // end with one more, e.g. "a\0b\0\0" for two files.
          string paths = "";

          foreach (ListViewItem item in Program.view.listView.SelectedItems)
          {
            paths += item.Name + "\0";
          }

          paths += "\0";

          try
          {
            // FOF_ALLOWUNDO sends files to the Recycle Bin, and FOF_WANTNUKEWARNING warns when a
            // file would be deleted permanently. Items are not removed from the list here; that
            // waits for FileRemoved events.
            var fileOperation = new Shell32.SHFILEOPSTRUCT() { hwnd = Program.view.mainForm.Handle, wFunc = Shell32.FileOperationType.FO_DELETE, pFrom = paths, fFlags = Shell32.FileOperationFlags.FOF_ALLOWUNDO | Shell32.FileOperationFlags.FOF_WANTNUKEWARNING };
            Shell32.SHFileOperation(ref fileOperation);
          }
          catch (Exception exception)
          {
            Program.log.Warn(exception);
          }
        }
      }
    }

    void View.ViewDelegate.viewGotDoubleClickEvent(object sender, EventArgs e)
    {
      // ItemActivate, raised by double click or Enter, opens the selected item in the player.
      Program.view.contextMenu.openFileItem.PerformClick();
    }

    void View.ViewDelegate.viewWillDeinit(object sender, FormClosingEventArgs e)
    {
      // Disposing the model makes updateListView stop partway through a batch through its
      // Disposing check.
      Program.model.Dispose();
    }

    /// <summary>
    /// Called from the loop. It posts the update to the UI thread without waiting, then sleeps one
    /// second on the calling thread, which spaces out the updates. The Count check without a lock
    /// is only a hint; the real drain happens under the lock in updateListView.
    /// </summary>
    void Model.ModelDelegate.modelOnLoop(object sender, EventArgs e)
    {
      Program.view.mainForm.BeginInvoke(new MethodInvoker(() =>
      {
        if (Program.model.modelEvents.Count != 0)
        {
          updateListView();
        }
      }));

      Thread.Sleep(1000);
    }

    void Model.ModelDelegate.modelWillStartThread(object sender, EventArgs e)
    {
      // Only the file searcher affects the UI. The toolbar is disabled while it runs, so the
      // filter cannot change during the initial load.
      if (sender == Program.model.fileSearcher)
      {
        Program.view.shouldExecute(() =>
        {
          Program.view.toolBar.Enabled = false;
          Program.view.statusLabel.Visible = true;
          Program.view.statusLabel.Text = Program.resources.fileList.Count == 0 ? Program.resources.localizedStrings["M_LookingForRecordings"] : Program.resources.localizedStrings["M_RecordingsAreLoading"];
        });
      }
    }

    void Model.ModelDelegate.modelDidEndThread(object sender, EventArgs e)
    {
      // When the search ends, the toolbar comes back and the loop is started from the UI thread,
      // so periodic list updates begin only after the search.
      if (sender == Program.model.fileSearcher)
      {
        Program.view.shouldExecute(() =>
        {
          Program.view.toolBar.Enabled = true;
          Program.view.toolBar.Refresh();
          Program.view.statusLabel.Visible = false;
          Program.model.loop.RunAsync();
        });
      }
    }

    void Model.ModelDelegate.modelGotThreadException(object sender, ThreadExceptionEventArgs e)
    {
      // Rethrows the model's exception from this callback rather than handling it here.
      throw e.Exception;
    }

    /// <summary>
    /// Runs on the UI thread in three phases. First it applies drained model events to
    /// Program.model.items. Next it resolves missing dates and decides, under visiblePeriod, which
    /// items to show and in which day group. Last it drops unreadable items, attaches new groups in
    /// date order, and adds the new items. The custom BeginUpdate and EndUpdate suspend sorting and
    /// sort once at the end.
    /// </summary>
    private void updateListView()
    {
      Program.view.listView.BeginUpdate();

      List<Model.ModelEvent> modelEvents = null;

      lock (Program.model.modelEvents)
      {
        // Copies and clears the queue under the lock, so producers can keep appending while this
        // copy is processed.
        modelEvents = Program.model.modelEvents.GetRange(0, Program.model.modelEvents.Count);
        Program.model.modelEvents.Clear();
      }

      foreach (var modelEvent in modelEvents)
      {
        // Once the model is disposing, the remaining events are left unprocessed.
        if (Program.model.Disposing)
        {
          break;
        }

        // Every event is expected to carry a Model.FileInfo; any other type throws
        // InvalidCastException.
        var data = (Model.FileInfo)modelEvent.data;

        switch (modelEvent.type)
        {
          case Model.EventType.FileFound:
          case Model.EventType.FileCreated:
          case Model.EventType.FileChanged:
          {
            ListViewItem listViewItem = null;

            // Found, created and changed events share this branch. The item is created once per
            // path, and later events only refresh its date. The extra sub-item holds the time text
            // for the second column, and image 0 is the list view's only icon.
            if (!Program.model.items.TryGetValue(data.path, out listViewItem))
            {
              listViewItem = new ListViewItem();
              listViewItem.ImageIndex = 0;
              listViewItem.SubItems.Add(string.Empty);
              listViewItem.Text = Path.GetFileNameWithoutExtension(data.path);
              listViewItem.Name = data.path;
              listViewItem.ToolTipText = data.path;

              Program.model.items.Add(data.path, listViewItem);
            }

            // A null creation time keeps the old time text but clears Tag, so the date is looked
            // up again in the next phase.
            if (data.creationTime != null)
            {
              // "t" is the culture's short time pattern, e.g. 14:05 or 2:05 PM.
              listViewItem.SubItems[1].Text = data.creationTime.Value.ToString("t", CultureInfo.CurrentCulture);
            }
            listViewItem.Tag = data.creationTime;

            break;
          }

          case Model.EventType.FileRemoved:
          {
            ListViewItem listViewItem = null;

            if (Program.model.items.TryGetValue(data.path, out listViewItem))
            {
              Program.model.items.Remove(data.path);

              // ListView is null when the item is filtered out or not yet added, so it is removed
              // from the control only if shown.
              if (listViewItem.ListView != null)
              {
                listViewItem.ListView.Items.RemoveByKey(data.path);
              }
            }

            break;
          }

          case Model.EventType.FileRenamed:
          {
            ListViewItem listViewItem = null;

            // The rename applies only if the old path is known and the new one is not already
            // tracked; otherwise the event is ignored. Removing and adding re-keys the dictionary,
            // and the new Name keeps later RemoveByKey calls working.
            if (Program.model.items.TryGetValue(data.oldPath, out listViewItem) && !Program.model.items.ContainsKey(data.path))
            {
              listViewItem.Text = Path.GetFileNameWithoutExtension(data.path);
              listViewItem.Name = data.path;
              listViewItem.ToolTipText = data.path;

              Program.model.items.Remove(data.oldPath);
              Program.model.items.Add(data.path, listViewItem);
            }

            break;
          }
        }
      }

      // New items are collected for a single AddRange. Removals are deferred because items cannot
      // change while its Values are being enumerated.
      var itemsToAdd = new List<ListViewItem>();
      var itemsToRemove = new List<string>();

      foreach (ListViewItem listViewItem in Program.model.items.Values)
      {
        if (listViewItem.Tag == null)
        {
          Exception exception = null;

          // A null result means the date could not be read. An IOException leaves the item with a
          // null Tag, so it is retried on the next call. Any other failure removes the item for
          // good.
          listViewItem.Tag = Program.model.getOriginationDate(listViewItem.Name, out exception);

          if (listViewItem.Tag == null)
          {
            if (exception is IOException)
            {
              continue;
            }

            itemsToRemove.Add(listViewItem.Name);
            continue;
          }

          listViewItem.SubItems[1].Text = ((DateTime)listViewItem.Tag).ToString("t", CultureInfo.CurrentCulture);
        }

        DateTime originationDate = (DateTime)listViewItem.Tag;

        // Shows items dated in (now - period, now]. With 7 days, an item from 2 days ago is shown,
        // while one from 8 days ago or one dated after now is hidden.
        if (visiblePeriod == TimeSpan.MaxValue || (originationDate > DateTime.Now - visiblePeriod && originationDate <= DateTime.Now))
        {
          // Items already in the list stay where they are; only unshown ones are queued and given
          // a group.
          if (listViewItem.ListView == null)
          {
            itemsToAdd.Add(listViewItem);

            // One group per calendar day, keyed yyyyMMdd. Its Tag holds the date for SortGroups,
            // and its header uses the culture's long date pattern.
            string key = originationDate.ToString("yyyyMMdd");

            ListViewGroup group = null;

            if (!Program.model.groups.TryGetValue(key, out group))
            {
              string text = originationDate.ToString(CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern);
              group = new ListViewGroup(key, text);
              group.Tag = originationDate.Date;

              Program.model.groups.Add(key, group);
            }

            listViewItem.Group = group;
          }
        }
        else
        {
          // Filtered-out items leave the control but stay in items, so widening the filter shows
          // them again.
          if (listViewItem.ListView != null)
          {
            Program.view.listView.Items.RemoveByKey(listViewItem.Name);
          }
        }
      }

      foreach (string key in itemsToRemove)
      {
        Program.model.items.Remove(key);
        // RemoveByKey does nothing when no shown item has this key.
        Program.view.listView.Items.RemoveByKey(key);
      }

      bool groupsAdded = false;

      foreach (ListViewGroup group in Program.model.groups.Values)
      {
        if (group.ListView == null)
        {
          Program.view.listView.Groups.Add(group);
          groupsAdded = true;
        }
      }

      if (groupsAdded)
      {
        // Groups are reordered by date only when new ones were attached in this pass.
        Program.view.listView.SortGroups();
      }

      // Groups are attached before the items that reference them are added.
      Program.view.listView.Items.AddRange(itemsToAdd.ToArray());

      // EndUpdate clears the sort suspension and sorts all items once by their Tag dates.
      Program.view.listView.EndUpdate();
    }
  }
}
