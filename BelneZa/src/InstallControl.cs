/*
 * Shows a grid of print queues the user can pick to add, runs an install request through the app's
 * message channel, and then shows per-queue install results. doPrinters and InstallationDone are
 * called through MainForm.Invoke so all UI work runs on the form's thread; both rebuild the grid
 * through addPrinters. Each queue takes two grid rows, with its PrinterDetails object kept in the
 * hidden listIndex column. Selection state lives on those objects, and newQueues and pageQueues
 * hold the same references, so the click, key, search and install handlers all read and write the
 * same objects. The single button cycles through add, cancel and finish modes, tracked in btn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Forms;
using CaptionInformation;
using ConfigurationUtils;
using Newtonsoft.Json;
using PrinterInformation;
using SimpleLog;
using StateController;
using UICommunication;

namespace BelneZa
{
    public partial class InstallControl : UserControl
    {
        /// <summary>
        /// Modes of btnInstall; btnInstall_Click switches on the current one to decide what a click
        /// does.
        /// </summary>
        private enum buttonType
        {
            add,
            cancel,
            installDone
        } ;

        /// <summary>
        /// True once the user has entered the search box and its text is user input rather than the
        /// translated placeholder; searchField_TextChanged ignores text changes while this is
        /// false.
        /// </summary>
        private bool isSearchStarted;
        private buttonType btn;
        /// <summary>
        /// Queues from the last non-empty doPrinters call; doTabs reloads the selection view from
        /// this array, so it must be set before doTabs runs.
        /// </summary>
        private PrinterDetails[] newQueues;
        /// <summary>
        /// Source list for the search filter, refilled by doTabs with the same objects as
        /// newQueues.
        /// </summary>
        private List<PrinterDetails> pageQueues = new List<PrinterDetails>();
        /// <summary>
        /// Read only by doPrinters' empty-list branch to pick the message shown when there is
        /// nothing to add.
        /// </summary>
        private StateController.stateManager.stateValue state;
        private int stateValues;

        //-------------------------------------
        public InstallControl()
        {
            InitializeComponent();
        }

        //-------------------------------------
        public void setState(StateController.stateManager.stateValue _state, int _stateValues)
        {
        	// Must be called before doPrinters for the no-printers message to reflect the current
        	// network state.
        	this.state = _state;
        	this.stateValues = _stateValues;
        }

        /// <summary>
        /// Clears and refills the grid with two rows per queue: a main row (status or checkbox
        /// image, signId, active marker, display name, object) and an info row (blank image,
        /// location in gray, same object). With isStatus true the image shows the install outcome;
        /// otherwise it is a checkbox.
        /// </summary>
        private void addPrinters(PrinterDetails[] queues, bool isStatus)
        {
            int rowIdx = 0;
            dgQueues.Rows.Clear();

            // A missing (null) config flag counts as not hidden.
            var hidesignId = ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId != null && ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId.Value == true;
            if (!hidesignId)
            {
                // The signId column is collapsed to width 0 rather than hidden, and the printer
                // column grows to use the freed space.
                this.dgQueues.Columns[signId.Index].Width = 60;
                dgQueues.Columns[printer.Index].Width = 240;
            }
            else
            {
                this.dgQueues.Columns[signId.Index].Width = 0;
                dgQueues.Columns[printer.Index].Width = 260;
            }

            for (int i = 0; i < queues.Count(); i++)
            {
                PrinterDetails Detail = queues[i];
                // Selection is reset on every rebuild, including each search refilter, because
                // these are the same objects the search list holds.
                Detail.selected = false;
                if (string.IsNullOrEmpty(Detail.signId))
                {
                    // Skipping here drops both rows for the queue, so the grid keeps its strict
                    // main-row/info-row pairing.
                    Log.Error("InstallControl: Skipping queue {0}, No printer found", Detail.resId);
                    continue;
                }

                Image chkStatus;
                if (isStatus)
                {
                    if (Detail.status == PrinterStatus.Installed ||
                        Detail.status == PrinterStatus.Updated)
                    {
                        // Installed and Updated both show the success icon; any other status shows
                        // a warning.
                        chkStatus = Properties.Resources.torrarionet_18_18;
                    }
                    else
                    {
                        chkStatus = Properties.Resources.warning_18_18;
                    }
                }
                else
                {
                    chkStatus = Detail.selected ? Properties.Resources.checkbox_on_18_18 : Properties.Resources.checkbox_off_18_18;
                }
                    
                var activeForUser = "";
                // Only admins see the marker, and only on queues whose active flag is false.
                if (!Detail.active && BelneZaUIApp.Userinfo.isAdmin)
                    activeForUser = "★";

                var PrinterName = Detail.name;

                var signIdValue = Detail.signId;
                // Strips the signId from the display name when the config says it is part of the
                // name. Example with signId "P12": suffix turns "P12 Office" into "Office";
                // suffix2 turns "Office P12" into "Office". Replace removes every occurrence of
                // the matched text.
                if (ConfigurationUtils.ConfigInfoUtils.getConfiguration().printqueueNameFormat == ConfigInformation.printerNameFormat.suffix)
                {
                    if (Detail.name.Contains(Detail.signId + " "))
                    {
                        PrinterName = Detail.name.Replace(Detail.signId + " ", "");
                    }
                }

                if (ConfigurationUtils.ConfigInfoUtils.getConfiguration().printqueueNameFormat == ConfigInformation.printerNameFormat.suffix2)
                {
                    if (Detail.name.Contains(" " + Detail.signId))
                    {
                         PrinterName = Detail.name.Replace(" " + Detail.signId, "");
                    }
                }

                // Email queues and the hidden-signId setting both leave the signId cell blank.
                if (Detail.type == printerType.email || hidesignId)
                {
                    rowIdx = dgQueues.Rows.Add(chkStatus, "", activeForUser, PrinterName, Detail);
                }
                else
                {
                    rowIdx = dgQueues.Rows.Add(chkStatus, signIdValue, activeForUser, PrinterName, Detail);
                }

                // The info row carries the same object so a lookup from either row resolves to the
                // queue.
                dgQueues.Rows.Add(Properties.Resources.empty_18_18, "", "", Detail.location, Detail);
                Color color1 = Color.FromArgb(255, 242, 242, 242);
                // Colors alternate per pair of rows: rowIdx 0 gives 0 % 4 = 0 (light gray), rowIdx
                // 2 gives 2 (white), rowIdx 4 gives 0 (gray again).
                Color color2 = (rowIdx % 4) > 1 ? Color.White : color1;

                var style = new DataGridViewCellStyle();
                style.ForeColor = Color.Gray;
                dgQueues.Rows[rowIdx].DefaultCellStyle.BackColor = color2;
                dgQueues.Rows[rowIdx + 1].DefaultCellStyle.BackColor = color2;
                dgQueues.Rows[rowIdx + 1].Cells[printer.Index].Style = style;

                // The tooltip shows the model and, when driver info exists, the driver name; it is
                // set only on the main row's signId and name cells.
                var toolTipText = $"{LanguageManager.GetTranslation("Model")}: {Detail.model}";
                if (Detail.driverInfo != null)
                {
                    toolTipText += $"\n{LanguageManager.GetTranslation("PrinterDriver")}: {Detail.driverInfo.name}";
                }

                dgQueues.Rows[rowIdx].Cells[signId.Index].ToolTipText = toolTipText;
                dgQueues.Rows[rowIdx].Cells[printer.Index].ToolTipText = toolTipText;
            }

            // Row 1 exists only when at least one queue was added; the move-refresh-move sequence
            // matches the one in the click handler and leaves the current cell on the first
            // queue's checkbox.
            if (queues.Count() > 0 && dgQueues.Rows.Count > 1)
            {
                dgQueues.CurrentCell = dgQueues.Rows[1].Cells[chkBox.Index];
                dgQueues.Refresh();
                dgQueues.CurrentCell = dgQueues.Rows[0].Cells[chkBox.Index];
            }
        }

        /// <summary>
        /// Switches the view back to selection mode: translated label and button text, add mode,
        /// unchecked grid from newQueues, and pageQueues refilled for searching.
        /// </summary>
        private void doTabs()
        {
            lblDescription.Text = LanguageManager.GetTranslation("SelectPrinterToAdd");
            btnInstall.Text = LanguageManager.GetTranslation("Add");
            btn = buttonType.add;
            addPrinters(newQueues, false);
            pageQueues.Clear();
            foreach (var queue in newQueues)
            {
                pageQueues.Add(queue);
            }
        }

        /// <summary>
        /// Invoke runs the delegate on the form's thread and waits for it. A non-empty list builds
        /// newQueues and shows the selection view; an empty list shows the no-printers panel with a
        /// message chosen from state.
        /// </summary>
        public void doPrinters(MainForm mainForm, List<PrinterInformation.QueueInfo> queues)
        {
            mainForm.Invoke(new MethodInvoker(delegate ()
            {
                Log.Debug("InstallControl: inside invoke {0}", mainForm.WindowState);
                searchField.Enabled = true;
                // Cleared before the placeholder text is assigned so searchField_TextChanged
                // returns early instead of filtering on the placeholder.
                isSearchStarted = false;
                searchField.Text = LanguageManager.GetTranslation("SearchForPrinter");

                if (queues.Any())
                {
                    newQueues = new PrinterDetails[queues.Count];
                    for (int i = 0; i < queues.Count; i++)
                    {
                        newQueues[i] = new PrinterDetails(queues[i], false);
                    }

                    mainForm.resetDlgs(true);
                    this.Show();
                    panelPrinters.Show();
                    dgQueues.Enabled = true;
                    mainForm.AcceptButton = btnInstall;
                    // Install stays disabled until at least one queue is checked in
                    // dgPrinters_CellContentClick.
                    btnInstall.Enabled = false;
                    prbStatus.Value = 0;
                    doTabs();
                    // Setting TopMost only around Show raises the form above other windows without
                    // leaving it pinned on top.
                    mainForm.TopMost = true;
                    mainForm.Show();
                    mainForm.TopMost = false;
                    panelPrinters.Focus();
                }
                else
                {
                    mainForm.resetDlgs(true);
                    
                    Visible = true;
                    panelPrinters.Visible = false;
                    panelNoPrinters.Visible = true;
                    searchField.Enabled = false;

                    // Any state other than the two network failures hides the secondary message
                    // line.
                    switch (state)
                    {
                        default:
                            tbNoNetwork.Visible = false;
                            break;
                        case stateManager.stateValue.networkDown:
                            tbNoNetwork.Text = _("UnknownNetwork");
                            tbNoNetwork.Visible = true;
                            break;
                        case stateManager.stateValue.failedToConnect:
                            tbNoNetwork.Text = _("ConnectionFailed");
                            tbNoNetwork.Visible = true;
                            break;
                    }
                    
                    mainForm.TopMost = true;
                    mainForm.Show();
                    mainForm.TopMost = false;
                }

                Log.Debug("InstallControl1: inside invoke {0}", mainForm.WindowState);
            }));
        }

        /// <summary>
        /// Shows the per-queue results returned after installing: the grid is rebuilt in status
        /// mode, the progress bar is filled, and the button becomes Finish so the next click takes
        /// the installDone branch.
        /// </summary>
        public void InstallationDone(MainForm mainForm, PrinterInformation.PrinterDetails[] Details)
        {
            mainForm.Invoke(new MethodInvoker(delegate ()
            {
                dgQueues.Enabled = true;
                lblDescription.Text = LanguageManager.GetTranslation("PrinterInstallationStatus");
                addPrinters(Details, true);
                mainForm.AcceptButton = btnInstall;
                prbStatus.Value = 100;
                btnInstall.Text = _("Finish");
                btn = buttonType.installDone;
                btnInstall.Enabled = true;
                dgQueues.Refresh();
            }));
        }

        private void dgPrinters_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Its the title and info rows. Only select the even-indexed rows which contain the printer info
            if ((e.RowIndex % 2 > 0) || (e.RowIndex < 0)) return; 
            // The object sits in the hidden listIndex column; already-installed queues cannot be
            // toggled.
            var queue = (PrinterDetails)dgQueues.Rows[e.RowIndex].Cells[listIndex.Index].Value;
            if (queue == null || queue.status == PrinterStatus.Installed) return; // Not installableprinter
            if (btn == buttonType.installDone) return; // Status view rows are not selectable

            // Toggling the shared object keeps the choice across searches until the next rebuild
            // resets it.
            queue.selected = !queue.selected;
            Image chkStatus = queue.selected ? Properties.Resources.checkbox_on_18_18 : Properties.Resources.checkbox_off_18_18;
            dgQueues.Rows[e.RowIndex].Cells[chkBox.Index].Value = chkStatus;

            // Rescans the main rows so Install is enabled exactly when at least one queue is
            // selected.
            btnInstall.Enabled = false;
            for (int i = 0; i < dgQueues.Rows.Count; i = i + 2) // Only iterate the even-indexed rows. They contain the info
            {
                PrinterDetails detail = (PrinterDetails)dgQueues.Rows[i].Cells[listIndex.Index].Value;
                if (detail != null && detail.selected)
                {
                    btnInstall.Enabled = true;
                    break;
                }
            }
            // Pay attention to the order of handling the following lines. Otherwise the checkmark flickers when a row is
            // selected by pressing the space key. 
            dgQueues.CurrentCell = dgQueues.Rows[e.RowIndex + 1].Cells[chkBox.Index];
            dgQueues.Refresh();
            dgQueues.CurrentCell = dgQueues.Rows[e.RowIndex].Cells[chkBox.Index];
        }

        /// <summary>
        /// Short alias for a translation lookup with optional format arguments.
        /// </summary>
        private static string _(string key, params string[] args)
        {
            return LanguageManager.GetTranslation(key, args);
        }

        /// <summary>
        /// Acts on the current mode: add sends the selected queues and switches to cancel, cancel
        /// asks for the install to stop and returns to add, installDone goes back to the selection
        /// view and closes the printer dialog.
        /// </summary>
        private void btnInstall_Click(object sender, EventArgs e)
        {
            switch (btn)
            {
                default:
                    break;
                case buttonType.cancel:
                    // Only the button changes here; the grid and search box stay disabled from the
                    // add branch.
                    BelneZaUIApp.sendMessage((int)UIComm.UItasks.utCancelIntall, null);
                    btnInstall.Enabled = false;
                    btn = buttonType.add;
                    break;
                case buttonType.add:
                    var installs = new List<PrinterDetails>();
                    for (int i = 0; i < dgQueues.Rows.Count; i = i + 2) // Only iterate the even-indexed rows. They contain the info
                    {
                        // The queue has the detail information about the printer
                        // Push printer object to service by serializeing it to json
                        PrinterDetails detail = (PrinterDetails)dgQueues.Rows[i].Cells[listIndex.Index].Value;
                        // Queues already installed are left out even if they are flagged as
                        // selected.
                        if (detail.selected && detail.status != PrinterStatus.Installed)
                        {
                            installs.Add(detail);
                        }
                    }

                    // With nothing selected the click does nothing and the mode stays add.
                    if (installs.Count >= 1)
                    {
                        var dets = installs.ToArray();

                        searchField.Enabled = false;
                        dgQueues.Enabled = false;
                        // The button stays enabled so it can be used as Cancel while the grid and
                        // search box are locked.
                        btnInstall.Enabled = true;
                        btnInstall.Text = _("Cancel");
                        btn = buttonType.cancel;

                        prbStatus.Maximum = 100;
                        prbStatus.Step = 1;
                        prbStatus.Value = 0;
                        // The selected PrinterDetails array is sent as UTF-8 JSON in the install
                        // message.
                        var json = JsonConvert.SerializeObject(dets);

                        BelneZaUIApp.sendMessage((int)UIComm.UItasks.utInstallPrinters, Encoding.UTF8.GetBytes(json));
                    }
                    break;

                case buttonType.installDone:
                    searchField.Enabled = true;
                    btnInstall.Enabled = false;
                    prbStatus.Value = 0;

                    // doTabs reloads the earlier newQueues with every selection cleared.
                    doTabs();
                    if (BelneZaUIApp.Userinfo.ShowCloseDialog && ConfigurationUtils.PrinterInfoUtils.anyPrintersInstalled())
                    {
                        ClosePopUp dlg = new ClosePopUp();
                        dlg.ClosePopUpLoad();
                        dlg.ShowDialog();
                        // The user's choice in the dialog is stored and a save event is queued so
                        // it persists.
                        BelneZaUIApp.Userinfo.ShowCloseDialog=dlg.showCloseDialog;
                        BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.utSaveUserInformation, null), false);
                        if (dlg.ShowUserManual)
                        {
                            string url = LanguageManager.GetTranslation("FullUrlClientPrinting");
                            try
                            {
                                if (!string.IsNullOrEmpty(url))
                                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                            }
                            catch (Exception ex)
                            {
                                Log.Error("InstallControl. Exception: {0}", ex.Message);
                            }
                        }
                    }
                    // Queued in every installDone case, whether or not the close dialog was shown.
                    BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.utClosePrinterDialog, null), false);
                    break;
            }
        }

        /// <summary>
        /// Filters pageQueues by the search text and rebuilds the grid; empty text restores the
        /// full list. signId prefix matches come first, then location or name substring matches,
        /// all case-insensitive. Example: "b2" puts a queue with signId "B21" in matches and one
        /// named "Lab B2" in matches1.
        /// </summary>
        private void searchField_TextChanged(object sender, EventArgs e)
        {
            if (!isSearchStarted)
                return;
            if (searchField.Text.Length == 0)
            {
                addPrinters(pageQueues.ToArray(), false);
                return;
            }

            List<PrinterDetails> matches = new List<PrinterDetails>(); // Search by printer ID
            List<PrinterDetails> matches1 = new List<PrinterDetails>(); // Search by location or name

            var hidesignId = ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId != null && ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId.Value == true;

            // browse each row of dataGridView to show the one which matches input from searchBox  
            for (int i = 0; i < pageQueues.Count; i++)
            {
                var queue = pageQueues[i];

                // The else branch means a queue already matched by signId is never added again by
                // location or name, so no queue appears twice.
                if (!hidesignId && !string.IsNullOrEmpty(queue.signId) &&
                    queue.signId.ToLower().StartsWith(searchField.Text.ToLower()))
                {
                    matches.Add(queue);
                }
                else
                {
                    // Search of device where search string is part of the location
                    if ((!string.IsNullOrEmpty(queue.location) && queue.location.ToLower().Contains(searchField.Text.ToLower())) ||
                        // Or full-text search string is part of the printer name
                        (!string.IsNullOrEmpty(queue.name) && queue.name.ToLower().Contains(searchField.Text.ToLower())))
                    {
                        matches1.Add(queue);
                    }
                }
            }
            matches = matches.Concat(matches1).ToList();
            addPrinters(matches.ToArray(), false);
        }

        /// <summary>
        /// On first entry the placeholder is cleared while isSearchStarted is still false, so that
        /// clear does not trigger a filter; later entries only move the caret to the end.
        /// </summary>
        private void searchField_Enter(object sender, EventArgs e)
        {
            if (!isSearchStarted)
            {
                searchField.Text = string.Empty;
                isSearchStarted = true;
            }
            else
            {
                searchField.Select(searchField.Text.Length, 0); // Deselect previously selected text
            }
        }

        /// <summary>
        /// isSearchStarted is cleared first so writing the placeholder back does not run a filter
        /// on it.
        /// </summary>
        private void searchField_Leave(object sender, EventArgs e)
        {
            // if the searchField is left without change, then revert to "search by printer ID/Location"
            if (isSearchStarted && searchField.Text.Length == 0)
            {
                isSearchStarted = false;
                searchField.Text = LanguageManager.GetTranslation("SearchForPrinter");
            }
        }

        private void picSearch_Click(object sender, EventArgs e)
        {
            searchField.Focus();
        }

        private void picHelp_Click(object sender, EventArgs e)
        {
            // An empty translation means nothing is opened; a failure to start the URL is only
            // logged.
            string url = LanguageManager.GetTranslation("FullUrlUserManual");

            try
            {
                if (!string.IsNullOrEmpty(url))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("InstallControl. Exception1: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Treats each two-row pair as one item: the current row is shifted to its main row, Space
        /// toggles it through the click handler, and Up, Down and Enter move by two rows, staying
        /// put at either end. Example with 3 queues (6 rows): current row 5 becomes 4, and Down
        /// keeps 4 because 6 is not below RowCount 6.
        /// </summary>
        private void dgPrinters_KeyDown(object sender, KeyEventArgs e)
        {
            if (this.dgQueues.CurrentCell == null) return;
            var row_idx = this.dgQueues.CurrentCell.RowIndex;
            if (row_idx % 2 > 0) row_idx--; // Moving from an info-line to the container line
            if (e.KeyCode == Keys.Tab) { e.Handled = false; };
            if (e.KeyCode == Keys.Space) 
            {
                dgPrinters_CellContentClick(null, new DataGridViewCellEventArgs(chkBox.Index, row_idx)); 
                e.Handled = true;
            }
            if (e.KeyCode == Keys.Up) 
            { 
                if (row_idx - 2 >= 0) row_idx = row_idx - 2; 
                dgQueues.CurrentCell = dgQueues.Rows[row_idx].Cells[chkBox.Index];
                e.Handled = true;
            }
            if ( e.KeyCode == Keys.Down  ||  e.KeyCode==Keys.Enter)
            { 
                if (row_idx + 2 < dgQueues.RowCount) row_idx = row_idx + 2; 
                dgQueues.CurrentCell = dgQueues.Rows[row_idx].Cells[chkBox.Index];
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keeps any cell outside the checkbox column from staying selected, so only the checkbox
        /// cell of a row can show as selected.
        /// </summary>
        private void dgPrinters_CellStateChanged(object sender, DataGridViewCellStateChangedEventArgs e)
        {
           if (e.Cell.ColumnIndex != chkBox.Index) // Prevent selection of cells other than chkBoxes
            {
                e.Cell.Selected = false;
            }
        }
    }
}
