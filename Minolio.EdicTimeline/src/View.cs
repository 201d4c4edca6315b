/*
 * Builds the timeline window's controls and wires their events to a ViewDelegate, which holds the
 * behaviour. The view itself only lays out and styles the controls and offers message boxes and a
 * helper that runs code on the UI thread. Nested subclasses supply a five-action context menu, a
 * status label centred in its parent, a tiled list view that sorts items and groups by their Tag
 * values, a main form that restores and saves its size through settings, and a toolbar of mutually
 * exclusive filter buttons. Construction reads localized strings, icons and settings from
 * Program.resources, so these must be ready before a View is created.
 */
using Minolio.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using static Minolio.Common.WinApi;

namespace Minolio.EdicTimeline
{
  internal class View : Minolio.Common.View
  {
    public readonly ContextMenu contextMenu = new ContextMenu();
    public readonly StatusLabel statusLabel = new StatusLabel();
    public readonly ListView listView = new ListView();
    public readonly MainForm mainForm = new MainForm();
    public readonly ToolBar toolBar = new ToolBar();

    private readonly ViewDelegate viewDelegate;

    public View(ViewDelegate viewDelegate)
    {
      this.viewDelegate = viewDelegate;

      splash.color = Color.FromArgb(251, 204, 111);
      splash.company = Program.resources.localizedStrings["V_Minolio"];
      // The splash shows the product name and version of EdicSuite.exe in the application folder
      // rather than this assembly's; GetVersionInfo throws FileNotFoundException if that file is
      // absent.
      FileVersionInfo edicSuiteFileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Program.resources.applicationDirectoryPath, "EdicSuite.exe"));
      splash.product = edicSuiteFileVersionInfo.ProductName;
      splash.version = Program.resources.localizedStrings["V_Version"] + " " + edicSuiteFileVersionInfo.ProductVersion;
      splash.about = string.Format("{0}\n{1}", Program.resources.localizedStrings["M_Credits"], Program.resources.localizedStrings["M_Copyright"]);

      mainForm.Shown += this.viewDelegate.viewDidFirstAppear;
      mainForm.FormClosing += this.viewDelegate.viewWillDeinit;

      contextMenu.Popup += this.viewDelegate.viewWillPopupContextMenu;
      contextMenu.openFileItem.Click += this.viewDelegate.viewGotClickEvent;
      contextMenu.openFileWithItem.Click += this.viewDelegate.viewGotClickEvent;
      contextMenu.showInExplorerItem.Click += this.viewDelegate.viewGotClickEvent;
      contextMenu.renameFileItem.Click += this.viewDelegate.viewGotClickEvent;
      contextMenu.moveToTrashItem.Click += this.viewDelegate.viewGotClickEvent;

      // ToolBar.ButtonClick reports the toolbar itself as sender, so the clicked button is passed
      // as sender instead, letting the delegate compare it with each button.
      toolBar.ButtonClick += (sender, e) => this.viewDelegate.viewGotClickEvent(e.Button, EventArgs.Empty);
      mainForm.Controls.Add(toolBar);

      listView.AfterLabelEdit += this.viewDelegate.viewWillEditLabel;
      listView.ItemActivate += this.viewDelegate.viewGotDoubleClickEvent;
      listView.KeyDown += this.viewDelegate.viewGotKeyDownEvent;

      listView.Dock = DockStyle.Fill;
      listView.ContextMenu = contextMenu;
      // The status label is a child of the list view, so it centres itself within the list area.
      listView.Controls.Add(statusLabel);

      mainForm.Controls.Add(listView);
      // Index 0 puts the list view at the front of the z-order, and front controls dock last, so
      // the bottom-docked toolbar takes its strip first and the list fills the rest.
      mainForm.Controls.SetChildIndex(listView, 0);
    }

    /// <summary>
    /// Queues method on the UI thread without waiting. The caller's stack trace is captured now
    /// because an exception thrown later would only show the message loop; it is logged before the
    /// exception is rethrown. BeginInvoke needs mainForm's handle to exist.
    /// </summary>
    public void shouldExecute(MethodInvoker method)
    {
      string stackTrace = Environment.StackTrace;

      mainForm.BeginInvoke(new MethodInvoker(() =>
      {
        try
        {
          method();
        }
        catch (Exception exception)
        {
          Program.log.Info(stackTrace);
          throw;
        }
      }));
    }

    /// <summary>
    /// These boxes have no owner window and take their caption from the localized warning or error
    /// string.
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
    /// Each member matches a WinForms event handler signature, so the constructor subscribes
    /// implementations directly.
    /// </summary>
    internal interface ViewDelegate
    {
      void viewDidFirstAppear(object sender, EventArgs e);
      void viewWillDeinit(object sender, FormClosingEventArgs e);
      void viewGotClickEvent(object sender, EventArgs e);
      void viewGotKeyDownEvent(object sender, KeyEventArgs e);
      void viewGotDoubleClickEvent(object sender, EventArgs e);
      void viewWillPopupContextMenu(object sender, EventArgs e);
      void viewWillEditLabel(object sender, LabelEditEventArgs e);
    }

    internal class ContextMenu : System.Windows.Forms.ContextMenu
    {
      public readonly MenuItem openFileItem = new MenuItem(Program.resources.localizedStrings["V_Open"]);
      public readonly MenuItem openFileWithItem = new MenuItem(Program.resources.localizedStrings["V_OpenWith"]);
      public readonly MenuItem showInExplorerItem = new MenuItem(Program.resources.localizedStrings["V_ShowInExplorer"]);
      public readonly MenuItem renameFileItem = new MenuItem(Program.resources.localizedStrings["V_Rename"]);
      public readonly MenuItem moveToTrashItem = new MenuItem(Program.resources.localizedStrings["V_MoveToTrash"]);

      public ContextMenu()
      {
        // The default item is drawn in bold; the order of the Add calls is the menu order.
        openFileItem.DefaultItem = true;

        MenuItems.Add(openFileItem);
        MenuItems.Add(openFileWithItem);
        MenuItems.Add(showInExplorerItem);
        MenuItems.Add(renameFileItem);
        MenuItems.Add(moveToTrashItem);
      }
    }

    /// <summary>
    /// A status message that stays centred in its parent. AutoSize lets its width follow the text,
    /// so the position is recomputed whenever the text or the parent changes.
    /// </summary>
    internal class StatusLabel : Label
    {
      public StatusLabel()
      {
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

        Anchor = AnchorStyles.None;
        BackColor = Color.LightGray;
        TextAlign = ContentAlignment.MiddleCenter;
        Visible = false;
        AutoSize = true;

        Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular);
      }

      protected override void OnTextChanged(EventArgs e)
      {
        base.OnTextChanged(e);

        // E.g. a parent client area of 800x400 and a label of 200x30 give Left 300 and Top 185.
        Left = (Parent.ClientSize.Width - Width) / 2;
        Top = (Parent.ClientSize.Height - Height) / 2;
      }

      protected override void OnParentChanged(EventArgs e)
      {
        base.OnParentChanged(e);

        Left = (Parent.ClientSize.Width - Width) / 2;
        Top = (Parent.ClientSize.Height - Height) / 2;
      }
    }

    /// <summary>
    /// Acts as its own item sorter and group comparer, and both comparisons use Tag values.
    /// </summary>
    internal class ListView : System.Windows.Forms.ListView, IComparer, System.Collections.Generic.IComparer<ListViewGroup>
    {
      private const int WM_CHANGEUISTATE = 0x0127;

      /// <summary>
      /// Set between BeginUpdate and EndUpdate. Compare then returns 0, so items inserted during a
      /// batch are not really ordered until EndUpdate sorts once.
      /// </summary>
      private bool updating = false;

      public int Compare(object x, object y)
      {
        if (updating)
        {
          return 0;
        }

        // Item Tags must be mutually comparable; the controller sets them to DateTime, so
        // ascending sorting lists earlier recordings first.
        return ((IComparable)(x as ListViewItem).Tag).CompareTo((y as ListViewItem).Tag);
      }

      public int Compare(ListViewGroup x, ListViewGroup y)
      {
        // Group Tags are the day's Date, set by the controller.
        return ((IComparable)x.Tag).CompareTo(y.Tag);
      }

      public ListView()
      {
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

        // Tile view shows the name plus sub-items that have a column, so the two columns let the
        // time sub-item appear under the name.
        View = System.Windows.Forms.View.Tile;
        ShowItemToolTips = true;
        Sorting = SortOrder.Ascending;
        ListViewItemSorter = this;
        BorderStyle = BorderStyle.None;
        FullRowSelect = true;
        TileSize = new Size(250, 50);

        Columns.Add("");
        Columns.Add("");

        LargeImageList = new ImageList();
        LargeImageList.ImageSize = new Size(32, 32);
        LargeImageList.ColorDepth = ColorDepth.Depth32Bit;
        // Image index 0, which the controller gives every item.
        LargeImageList.Images.Add(Program.resources.wavFileIcon);

        LabelEdit = true;
      }

      /// <summary>
      /// Hides the base method, so the updating flag is set only for calls made through this type,
      /// as Program.view.listView is typed.
      /// </summary>
      public new void BeginUpdate()
      {
        updating = true;

        base.BeginUpdate();
      }

      public new void EndUpdate()
      {
        base.EndUpdate();

        updating = false;

        // Sorting happens after the flag is cleared, so Compare uses the real dates.
        Sort();
      }

      protected override void OnLayout(LayoutEventArgs levent)
      {
        base.OnLayout(levent);
      }

      protected override void OnHandleCreated(EventArgs e)
      {
        base.OnHandleCreated(e);

        // Gives the list the Explorer visual style.
        Uxtheme.SetWindowTheme(Handle, "Explorer", null);
      }

      public void SortGroups()
      {
        // The Groups collection has no sort of its own, so the groups are copied out, sorted by
        // date, cleared and added back in order.
        ListViewGroup[] array = new ListViewGroup[this.Groups.Count];

        this.Groups.CopyTo(array, 0);

        Array.Sort(array, this);

        this.Groups.Clear();
        this.Groups.AddRange(array);
      }

      protected override void OnSelectedIndexChanged(EventArgs e)
      {
        base.OnSelectedIndexChanged(e);

        // Sends WM_CHANGEUISTATE straight to this control's own WndProc on each selection change
        // and on focus entry, so the UI state change is reapplied every time.
        var message = System.Windows.Forms.Message.Create(this.Handle, WM_CHANGEUISTATE, new IntPtr(0x00010001), IntPtr.Zero);
        this.WndProc(ref message);
      }

      protected override void OnEnter(EventArgs e)
      {
        base.OnEnter(e);

        var message = System.Windows.Forms.Message.Create(this.Handle, WM_CHANGEUISTATE, new IntPtr(0x00010001), IntPtr.Zero);
        this.WndProc(ref message);
      }
    }

    internal class MainForm : System.Windows.Forms.Form
    {
      public MainForm()
      {
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

        // 800x400 is both the smallest size and the default when no size is stored.
        MinimumSize = Size = new Size(800, 400);
        Icon = Program.resources.mainFormIcon;
        Text = Program.resources.localizedStrings["V_ThisPC"];

        // Stored values are read with the given type, passing false and the minimum size as
        // defaults.
        if ((bool)Program.resources.settings.tryGetValue("viewIsMaximized", typeof(bool), false))
        {
          WindowState = FormWindowState.Maximized;
        }

        Size = new Size((int)Program.resources.settings.tryGetValue("viewWidth", typeof(int), MinimumSize.Width), (int)Program.resources.settings.tryGetValue("viewHeight", typeof(int), MinimumSize.Height));
      }

      protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
      {
        base.OnClosing(e);

        // Settings are stored as strings.
        Program.resources.settings["viewIsMaximized"] = (WindowState == FormWindowState.Maximized).ToString();

        // While maximized or minimized, RestoreBounds supplies the normal-window size, so the
        // saved width and height are always those of the restored window.
        Size size = WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size;

        Program.resources.settings["viewWidth"] = size.Width.ToString();
        Program.resources.settings["viewHeight"] = size.Height.ToString();
      }
    }

    internal class ToolBar : System.Windows.Forms.ToolBar
    {
      public readonly ToolBarButton allButton = new ToolBarButton(Program.resources.localizedStrings["V_AllRecordings"]);
      public readonly ToolBarButton yearButton = new ToolBarButton(Program.resources.localizedStrings["V_Last12Months"]);
      public readonly ToolBarButton monthButton = new ToolBarButton(Program.resources.localizedStrings["V_Last30Days"]);
      public readonly ToolBarButton weekButton = new ToolBarButton(Program.resources.localizedStrings["V_Last7Days"]);
      public readonly ToolBarButton dayButton = new ToolBarButton(Program.resources.localizedStrings["V_Last24Hours"]);

      public ToolBar()
      {
        ImageList = new ImageList();
        ImageList.ImageSize = new Size(1, 1);

        Dock = DockStyle.Bottom;

        // All starts pushed, matching the controller's default visiblePeriod of TimeSpan.MaxValue.
        allButton.Pushed = true;

        Buttons.Add(allButton);
        Buttons.Add(yearButton);
        Buttons.Add(monthButton);
        Buttons.Add(weekButton);
        Buttons.Add(dayButton);
      }

      protected override void OnButtonClick(ToolBarButtonClickEventArgs e)
      {
        // base.OnButtonClick raises ButtonClick before this loop runs, so handlers still see the
        // previous Pushed state; afterwards only the clicked button stays pushed.
        base.OnButtonClick(e);

        foreach (ToolBarButton button in Buttons)
        {
          button.Pushed = button == e.Button;
        }
      }
    }
  }
}
