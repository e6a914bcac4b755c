/*
 * Applies one status and, optionally, one stage to every opportunity in the current lookup, with
 * progress and cancellation. Load checks the current view and fills the process list. Picking a
 * process fills the stage list, and the checkbox enables the panel holding both lists. The update
 * click validates the input, copies the choices into fields, asks for confirmation and starts a
 * BackgroundWorker over the lookup. The worker sets and saves each opportunity and reports its
 * index to the progress bar, and the completion handler shows the outcome.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Act.Framework.Opportunities;
using Act.UI;

namespace Append2Field
{
    public partial class OppdaterForm : Form
    {
        /// <summary>
        /// These four fields are written on the UI thread before RunWorkerAsync and are only read
        /// by the worker after that.
        /// </summary>
        private OpportunityList opportunityList;
        private int selectedStatusIndex;
        private bool updateStage;
        private Stage selectedStage;
        private ActApplication actApplication;
        private BackgroundWorker backgroundWorker;
        private IContainer components;
        private ComboBox processComboBox;
        private Button updateButton;
        private Label processLabel;
        private Button cancelButton;
        private ProgressBar progressBar;
        private ComboBox statusComboBox;
        private Label statusLabel;
        private ComboBox stageComboBox;
        private Label stageLabel;
        private CheckBox updateStageCheckBox;
        private Panel stagePanel;

        public OppdaterForm()
        {
            PrepareForm(this);
            InitializeComponent();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // No worker exists until the first confirmed update, so a click before then does
            // nothing.
            if (backgroundWorker == null)
                return;
            // This only sets a flag, and the worker stops when it next checks, before it changes
            // another opportunity.
            backgroundWorker.CancelAsync();
        }

        private void updateButton_Click(object sender, EventArgs e)
        {
            // The process and stage are required only when the stage is to be updated, and a
            // status-only run needs neither.
            if (string.IsNullOrEmpty(processComboBox.Text) && updateStageCheckBox.Checked)
            {
                MessageBox.Show(Oppdater.Strings.PleaseSelectAValidProcessBeforeContinuing, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            if (string.IsNullOrEmpty(stageComboBox.Text) && updateStageCheckBox.Checked)
            {
                MessageBox.Show(Oppdater.Strings.PleaseSelectAValidStageBeforeContinuing, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // The current lookup and the choices are read at click time and handed to the worker,
            // so the confirmation count and the bar's Maximum match the list being processed, and
            // a choice changed during the run reaches no opportunity.
            opportunityList = (OpportunityList)actApplication.ApplicationState.CurrentOpportunities;
            selectedStatusIndex = statusComboBox.SelectedIndex;
            updateStage = updateStageCheckBox.Checked;
            selectedStage = (Stage)stageComboBox.SelectedItem;

            string question = string.Format(Oppdater.Strings.DoYouReallyWishToUpdate0OpportunitiesInYourCurrentLookup, opportunityList.Count);
            // Answering No leaves the form as it is, and no worker is created.
            if (MessageBox.Show(question, "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            ShowProgress();
            // Maximum is the count rather than 100 because the worker reports an index, not a
            // percentage.
            progressBar.Maximum = opportunityList.Count;
            progressBar.Value = 0;

            // A new worker is made for each run, and the handlers are attached only to that
            // instance.
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
            backgroundWorker.RunWorkerAsync(opportunityList);
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The update button comes back whether the run ended by error, cancellation or
            // completion.
            HideProgress();

            // An exception thrown in DoWork, for example by Update, arrives here, and
            // opportunities saved before it stay saved.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else if (e.Cancelled)
            {
                MessageBox.Show(Oppdater.Strings.ProcessWasCancelled, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Returning skips DialogResult, so a cancelled run leaves the form open for
                // another try.
                return;
            }
            else
            {
                MessageBox.Show(Oppdater.Strings.RecordsUpdatedSuccessfully, "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            OpportunityList opportunities = (OpportunityList)e.Argument;
            // The count starts at -1 so the first report is 0, and with three opportunities the
            // bar receives 0, 1 and 2.
            int processed = -1;

            foreach (Opportunity opportunity in opportunities)
            {
                processed++;
                backgroundWorker.ReportProgress(processed);

                // This check comes after reporting and before any change, so on cancel the
                // opportunity at this index is left as it was.
                if (backgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // Index 0 matches no case, so the status is left unchanged, and indexes 1 to 4
                // follow the order of the five items loaded in InitializeComponent.
                switch (selectedStatusIndex)
                {
                    case 1:
                        opportunity.Status = OpportunityStatus.Open;
                        break;
                    case 2:
                        opportunity.Status = OpportunityStatus.ClosedWon;
                        break;
                    case 3:
                        opportunity.Status = OpportunityStatus.ClosedLost;
                        break;
                    case 4:
                        opportunity.Status = OpportunityStatus.Inactive;
                        break;
                }

                if (updateStage)
                {
                    opportunity.Stage = selectedStage;
                }

                // Each opportunity is saved on its own, so a run that stops part-way leaves the
                // earlier ones updated.
                opportunity.Update();
            }
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // This handler runs on the UI thread, so the bar can be set directly.
            progressBar.Value = e.ProgressPercentage;
        }

        private void ShowProgress()
        {
            // Hiding the update button during a run stops a second worker from being started while
            // one is active.
            progressBar.Visible = true;
            updateButton.Visible = false;
            progressBar.Value = 0;
            cancelButton.Visible = true;
        }

        private void HideProgress()
        {
            progressBar.Visible = false;
            updateButton.Visible = true;
            cancelButton.Visible = false;
        }

        private void processComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The stage list is cleared first, so a stage chosen under the previous process is
            // dropped.
            Process process = (Process)processComboBox.SelectedItem;
            stageComboBox.Items.Clear();
            foreach (Stage stage in process.Stages)
            {
                stageComboBox.Items.Add(stage);
            }
        }

        private void OppdaterForm_Load(object sender, EventArgs e)
        {
            actApplication = ActApplication.Instance;
            string viewName = actApplication.CurrentViewName;

            // The view name is compared with two strings from the string table, and any other view
            // closes the form before the lists are filled.
            if (viewName != GetResourceString(694) && viewName != GetResourceString(744))
            {
                MessageBox.Show(Oppdater.Strings.YouMayOnlyAccessThisToolFromTheOpportunityDetailAndListView, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Close();
                return;
            }

            processComboBox.DisplayMember = GetResourceString(806);
            // Index 0 is the default, so the status is left alone unless the user picks another
            // item.
            statusComboBox.SelectedIndex = 0;
            actApplication.ActFramework.Contacts.GetMutableEntityFieldDescriptors();

            foreach (Process process in actApplication.ActFramework.StageManager.ActiveProcesses)
            {
                processComboBox.Items.Add(process);
            }
        }

        private void updateStageCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // The panel holds the process and stage controls, so they can be used only while the
            // box is checked.
            stagePanel.Enabled = updateStageCheckBox.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs before InitializeComponent, while the form has no controls yet; nothing needs
        /// preparing before the designer code, so it does nothing.
        /// </summary>
        private static void PrepareForm(Form form)
        {
        }

        /// <summary>
        /// Control names and resource keys throughout this form are looked up here by number
        /// instead of being written inline.
        /// </summary>
        private static string GetResourceString(int id)
        {
            return StringProtection.StringTable.Get(id);
        }

        /// <summary>
        /// Builds the controls with layout suspended, takes their names and resource keys from the
        /// string table, and places the process and stage controls inside stagePanel.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(OppdaterForm));
            this.processComboBox = new ComboBox();
            this.updateButton = new Button();
            this.processLabel = new Label();
            this.cancelButton = new Button();
            this.progressBar = new ProgressBar();
            this.statusComboBox = new ComboBox();
            this.statusLabel = new Label();
            this.stageComboBox = new ComboBox();
            this.stageLabel = new Label();
            this.updateStageCheckBox = new CheckBox();
            this.stagePanel = new Panel();
            this.stagePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // processComboBox
            // 
            resources.ApplyResources(this.processComboBox, GetResourceString(818));
            this.processComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.processComboBox.FormattingEnabled = true;
            this.processComboBox.Name = GetResourceString(818);
            this.processComboBox.Sorted = true;
            this.processComboBox.SelectedIndexChanged += new EventHandler(this.processComboBox_SelectedIndexChanged);
            // 
            // updateButton
            // 
            resources.ApplyResources(this.updateButton, GetResourceString(840));
            this.updateButton.Name = GetResourceString(840);
            this.updateButton.UseVisualStyleBackColor = true;
            this.updateButton.Click += new EventHandler(this.updateButton_Click);
            // 
            // processLabel
            // 
            resources.ApplyResources(this.processLabel, GetResourceString(860));
            this.processLabel.Name = GetResourceString(860);
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, GetResourceString(876));
            this.cancelButton.Name = GetResourceString(876);
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, GetResourceString(898));
            this.progressBar.Name = GetResourceString(898);
            // 
            // statusComboBox
            // 
            resources.ApplyResources(this.statusComboBox, GetResourceString(926));
            this.statusComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.statusComboBox.FormattingEnabled = true;
            this.statusComboBox.Items.AddRange(new object[] {
                resources.GetString(GetResourceString(946)),
                resources.GetString(GetResourceString(978)),
                resources.GetString(GetResourceString(1012)),
                resources.GetString(GetResourceString(1046)),
                resources.GetString(GetResourceString(1080))});
            this.statusComboBox.Name = GetResourceString(926);
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, GetResourceString(1114));
            this.statusLabel.Name = GetResourceString(1114);
            // 
            // stageComboBox
            // 
            resources.ApplyResources(this.stageComboBox, GetResourceString(1130));
            this.stageComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.stageComboBox.FormattingEnabled = true;
            this.stageComboBox.Name = GetResourceString(1130);
            this.stageComboBox.Sorted = true;
            // 
            // stageLabel
            // 
            resources.ApplyResources(this.stageLabel, GetResourceString(1148));
            this.stageLabel.Name = GetResourceString(1148);
            // 
            // updateStageCheckBox
            // 
            resources.ApplyResources(this.updateStageCheckBox, GetResourceString(1164));
            this.updateStageCheckBox.Name = GetResourceString(1164);
            this.updateStageCheckBox.UseVisualStyleBackColor = true;
            this.updateStageCheckBox.CheckedChanged += new EventHandler(this.updateStageCheckBox_CheckedChanged);
            // 
            // stagePanel
            // 
            resources.ApplyResources(this.stagePanel, GetResourceString(1186));
            this.stagePanel.Controls.Add(this.processLabel);
            this.stagePanel.Controls.Add(this.processComboBox);
            this.stagePanel.Controls.Add(this.stageComboBox);
            this.stagePanel.Controls.Add(this.stageLabel);
            this.stagePanel.Name = GetResourceString(1186);
            // 
            // OppdaterForm
            // 
            resources.ApplyResources(this, GetResourceString(1206));
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.stagePanel);
            this.Controls.Add(this.updateStageCheckBox);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.updateButton);
            this.Controls.Add(this.statusComboBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = GetResourceString(1220);
            this.Load += new EventHandler(this.OppdaterForm_Load);
            this.stagePanel.ResumeLayout(false);
            this.stagePanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
