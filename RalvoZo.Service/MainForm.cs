/*
 * Runs a tray-resident status window for a service whose Controller reports worker events and
 * statistics, and whose ControlListener is attached to that controller. The constructor builds the
 * logger, controller, listener and the delegates used to marshal work onto the UI thread; Load
 * hides the form, places it and starts the service. Controller events may arrive on other threads,
 * so each handler checks InvokeRequired and then updates or removes a row in WorkersList keyed by
 * worker id. Right-clicking a row keeps its WorkerStats in _actionWorker for the Pause and Resume
 * menu items, which call back into the controller. Exit stops the service before leaving the
 * application.
 */
using RalvoZo.Service.Properties;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RalvoZo.Data;
using System.IO;

namespace RalvoZo.Service
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Never read by the code shown here.
        /// </summary>
        private const string LOGTAG = "AP";
        private Logger _logger;
        private Controller _ctl;
        private ControlListener _listener;
        
        private UpdateLogDelegate _logDelegate;
        private UpdateStatusDelegate _statusDelegate;
        private RemoveStatusDelegate _statusRemoveDelegate;

        /// <summary>
        /// Set by a right click on a row and cleared once Pause or Resume has acted, so a second
        /// menu click without a new right click does nothing.
        /// </summary>
        private WorkerStats _actionWorker = null;

        public delegate void UpdateLogDelegate(string message);
        public delegate void UpdateStatusDelegate(WorkerStats stats);
        public delegate void RemoveStatusDelegate(uint id);

        /// <summary>
        /// Starts true so the first left click on the tray icon opens the window; set true on
        /// Deactivate and false in MainForm_ShowStatus.
        /// </summary>
        private bool _deactivated = true;

        public MainForm()
        {
            InitializeComponent();
            InitializeMenu();

            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Becomes CommonApplicationData, then CompanyName, then ProductName, and is handed to
            // the Controller.
            logPath = Path.Combine(Path.Combine(logPath, Application.CompanyName), Application.ProductName);

            try
            {
                // The handler and its marshalling delegate are wired before the Controller exists,
                // so messages logged while the Controller and listener are being set up already
                // reach LoggerBox.
                _logger = new Logger();
                _logger.OnLogMessage += MainForm_OnLogMessage;
                _logDelegate = new UpdateLogDelegate(LoggerBox_OnMessage);
                _ctl = new Controller(logPath);
                _ctl.SetLogger(_logger);
                // The listener is built from the controller's configuration value cguid, so the
                // Controller must be created first.
                _listener = new ControlListener(_ctl.Config.cguid);
                _statusDelegate = new UpdateStatusDelegate(WorkersList_UpdateWorkersStatus);
                _statusRemoveDelegate = new RemoveStatusDelegate(WorkersList_RemoveWorkerStatus);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from any step here exits the application; fields after the
                // failing step stay null.
                Application.Exit();
            }
        }

        private void InitializeMenu()
        {
            trayMenu = new ContextMenu();
            // The Status item is the default item, which the tray menu shows in bold.
            MenuItem mnu = trayMenu.MenuItems.Add("Status", MainForm_ShowStatus);
            mnu.DefaultItem = true;
            trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add("Exit", MainForm_Exit);
            trayIcon.ContextMenu = trayMenu;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The form is created minimized and kept hidden at startup; it first appears through
            // the tray icon.
            this.Hide();
            MainForm_SetPosition();
            MainForm_StartService();
        }

        private void MainForm_Exit(object sender, EventArgs e)
        {
            // Stopping the service first detaches the controller handlers, so no worker events
            // reach the form while it is being torn down.
            MainForm_StopService();
            // Taken out of the tray first: Mono's finalizer would reach for the closed display.
            trayIcon.Visible = false;
            Application.Exit();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only the close button or the system menu hides the window; closes from
            // Application.Exit or Windows shutdown go through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                this.Hide();
                e.Cancel = true;
            }
        }

        private void MainForm_Deactivate(object sender, EventArgs e)
        {
            _deactivated = true;
        }

        private void MainForm_ShowStatus(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
            MainForm_SetPosition();
            Activate();
            MainForm_ScrollLogger();
            _deactivated = false;
        }

        private void MainForm_ScrollLogger()
        {
            LoggerBox.SelectionStart = LoggerBox.Text.Length;
            LoggerBox.ScrollToCaret();
            LoggerBox.Refresh();
        }

        private void MainForm_SetPosition()
        {

            Rectangle r = Screen.PrimaryScreen.WorkingArea;
            // Anchors the window 12 pixels from the right and bottom of the primary screen's
            // working area; for a 1920x1040 area and a 650x420 form the location is (1258, 608).
            this.Location = new Point(r.Width - (this.Width + 12), r.Height - (this.Height + 12));
        }

        private void trayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // A click opens the window when it is hidden or has lost focus; clicking while it
                // is visible and focused does nothing.
                if (!Visible || _deactivated)
                    MainForm_ShowStatus(sender, e);
            }
        }

        private void WorkersList_MouseClick(object sender, MouseEventArgs e)
        {
            // A right click on a worker's row keeps its stats for the menu actions below.
            ListViewItem item = WorkersList.GetItemAt(e.X, e.Y);
            if (e.Button == System.Windows.Forms.MouseButtons.Right && item != null)
            {
                _actionWorker = (WorkerStats)item.Tag;
                // Pause is offered only for Running or Standby workers and Resume only for Paused
                // ones, matching the states the controller is asked to change.
                WorkerPauseMenuItem.Enabled = _actionWorker.State == WorkerState.Running || _actionWorker.State == WorkerState.Standby;
                WorkerResumeMenuItem.Enabled = _actionWorker.State == WorkerState.Paused;
                WorkersListContextMenu.Show(WorkersList, e.Location);
            }
        }

        private void WorkerPauseMenuItem_Click(object sender, EventArgs e)
        {
            if (_actionWorker != null)
            {
                _ctl.PauseWorker(_actionWorker.Id);
                _actionWorker = null;
            }
        }

        private void WorkerResumeMenuItem_Click(object sender, EventArgs e)
        {
            if (_actionWorker != null)
            {
                _ctl.ResumeWorker(_actionWorker.Id);
                _actionWorker = null;
            }
        }

        #region MainForm: Service Control
        private void MainForm_StartService()
        {
            try
            {
                // Handlers are attached before Start so that events raised as workers register are
                // not missed; the listener starts after the controller it feeds.
                _ctl.OnWorkerEvent += new Controller.ControllerWorkerEventHandler(Controller_OnWorkerEvent);
                _ctl.OnWorkerDataEvent += new Controller.ControllerWorkerDataEventHandler(Controller_OnWorkerDataEvent);
                _ctl.AttachListenerEvents(_listener);

                _ctl.Start();
                _listener.Start(false);
            }
            catch (Exception)
            {
                // Any failure while starting the service ends the application.
                Application.Exit();
            }
        }

        private void MainForm_StopService()
        {
            // Removing a freshly built delegate works because delegates with the same target and
            // method compare equal.
            _ctl.OnWorkerEvent -= new Controller.ControllerWorkerEventHandler(Controller_OnWorkerEvent);
            _ctl.OnWorkerDataEvent -= new Controller.ControllerWorkerDataEventHandler(Controller_OnWorkerDataEvent);
            _ctl.DetachListenerEvents(_listener);

            // Events are detached first, then the listener stops before the controller, the
            // reverse of the start order.
            _listener.Stop();
            _ctl.Stop();
        }
        #endregion

        #region MainForm: WorkersList
        /// <summary>
        /// Must run on the UI thread; the event handlers below marshal here through
        /// _statusDelegate.
        /// </summary>
        private void WorkersList_UpdateWorkersStatus(WorkerStats stats)
        {
            try
            {
                WorkersList.BeginUpdate();
                ListViewItem item = null;
                // The worker id padded to 11 digits names the row, so id 42 becomes 00000000042
                // and each worker has at most one row.
                string key = stats.Id.ToString("00000000000");

                if (!WorkersList.Items.ContainsKey(key))
                {
                    item = new ListViewItem();
                    item.Name = key;
                    item.Text = stats.Description;
                    // The image indexes point into ActivityIcons. Error and Stopped use
                    // 2, Paused uses 1, and every other state uses 0.
                    if (stats.State == WorkerState.Error || stats.State == WorkerState.Stopped)
                        item.ImageIndex = 2;
                    else if (stats.State == WorkerState.Paused)
                        item.ImageIndex = 1;
                    else
                        item.ImageIndex = 0;
                    
                    item.SubItems.Add(stats.DataCount.ToString());
                    item.SubItems.Add(stats.ErrorCount.ToString());
                    item.SubItems.Add(stats.State.ToString());
                    // The WorkerStats object is kept on the row so a right click can read its Id
                    // and State.
                    item.Tag = stats;
                    WorkersList.Items.Add(item);
                }
                else
                {
                    item = WorkersList.Items[key];
                    if (item != null)
                    {
                        item.Text = stats.Description;
                        if (stats.State == WorkerState.Error || stats.State == WorkerState.Stopped)
                            item.ImageIndex = 2;
                        else if (stats.State == WorkerState.Paused)
                            item.ImageIndex = 1;
                        else
                            item.ImageIndex = 0;

                        // Sub-item 0 is the row text, so indexes 1 to 3 are the Success, Errors
                        // and State columns in the order they were added.
                        item.SubItems[1].Text = stats.DataCount.ToString();
                        item.SubItems[2].Text = stats.ErrorCount.ToString();
                        item.SubItems[3].Text = stats.State.ToString();
                    }
                }
            }
            finally
            {
                // EndUpdate runs in finally so a failed update still releases the list's painting.
                WorkersList.EndUpdate();
            }

            // Runs on every update that reports Error, so repeated updates raise the
            // balloon again. The timeout is 20000 ms.
            if ( stats.State == WorkerState.Error )
            {
                this.trayIcon.BalloonTipIcon = ToolTipIcon.Error;
                this.trayIcon.BalloonTipTitle = "RALVOZO";
                this.trayIcon.BalloonTipText = String.Format("'{0}', communication port not available.", stats.Description);
                this.trayIcon.ShowBalloonTip(20000);
            }
        }        

        /// <summary>
        /// Removing an id with no row is ignored.
        /// </summary>
        private void WorkersList_RemoveWorkerStatus(uint id)
        {
            try
            {
                WorkersList.BeginUpdate();
                string key = id.ToString("00000000000");

                if ( WorkersList.Items.ContainsKey(key) )
                {
                    WorkersList.Items.RemoveByKey(key);
                }
            }
            finally
            {
                WorkersList.EndUpdate();
            }
        }
        #endregion

        #region MainForm: Logger

        private void MainForm_OnLogMessage(object sender, LogEventArgs e)
        {
            // Log messages can come from any thread; Invoke blocks the caller until the UI thread
            // has appended the text.
            if ( LoggerBox.InvokeRequired )
            {
                LoggerBox.Invoke(_logDelegate, e.Message);
                return;
            }
            LoggerBox_OnMessage(e.Message);
        }

        private void LoggerBox_OnMessage(string message)
        {
            LoggerBox.AppendText(message + Environment.NewLine);
            // Each message moves the caret to the end so the newest line stays in view.
            MainForm_ScrollLogger();
        }

        #endregion

        #region MainForm: EventHandlers
        private void Controller_OnWorkerEvent(object sender, WorkerEventArgs e)
        {
            // Events with WorkerId 0 are ignored.
            if ( e.WorkerId > 0 )
            {
                if (e.Type != WorkerEventType.Unregister)
                {
                    if (WorkersList.InvokeRequired)
                    {
                        // The statistics entry is looked up on the raising thread before Invoke,
                        // and the UI thread then renders that object.
                        WorkersList.Invoke(_statusDelegate, _ctl.Statistics[e.WorkerId]);
                        return;
                    }
                    WorkersList_UpdateWorkersStatus(_ctl.Statistics[e.WorkerId]);
                }
                else
                {
                    if (WorkersList.InvokeRequired)
                    {
                        // An Unregister event removes the worker's row instead of looking up its
                        // statistics.
                        WorkersList.Invoke(_statusRemoveDelegate, e.WorkerId);
                        return;
                    }
                    WorkersList_RemoveWorkerStatus(e.WorkerId);
                }
                
            }
        }

        /// <summary>
        /// Every data event refreshes the whole row, which updates the success and error counts.
        /// </summary>
        private void Controller_OnWorkerDataEvent(object sender, WorkerDataEventArgs e)
        {
            if (e.WorkerId > 0)
            {
                if (WorkersList.InvokeRequired)
                {
                    WorkersList.Invoke(_statusDelegate, _ctl.Statistics[e.WorkerId]);
                    return;
                }
                WorkersList_UpdateWorkersStatus(_ctl.Statistics[e.WorkerId]);
            }
        }
        #endregion
    }
}
