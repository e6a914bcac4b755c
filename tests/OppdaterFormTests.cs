/*
 * Drives the add-in's dialog end to end against the host defined in Act.UI. Each test builds a
 * fresh host with three opportunities and two processes, loads the add-in, and then calls Run with
 * a list of steps. Run picks the host's menu command, which blocks in the modal dialog, while a
 * WinForms timer on the same thread feeds the steps. Do acts on the form, and Answer checks and
 * closes a message box. Try records the first failure and closes all forms, so the modal loop ends
 * and Run can rethrow that failure.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Act.Framework.Opportunities;
using Act.UI;
using Append2Field;
using Oppdater;
using StringProtection;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Plays the host as the example does, and the user through the dialog's own controls: each step
    /// runs on the dialog's thread, from a timer, as soon as it can act.
    /// </summary>
    public class OppdaterFormTests
    {
        /// <summary>
        /// Reads the private text of the WinForms message box form by reflection, looking up both
        /// the nested type and the field by name, so that Answer can compare what the box says.
        /// </summary>
        private static readonly FieldInfo MessageText = typeof(Form).Assembly
            .GetType("System.Windows.Forms.MessageBox+MessageBoxForm")
            .GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Creating the host also makes it ActApplication.Instance, the most recently created host,
        /// so each test's host replaces the previous test's.
        /// </summary>
        private readonly ActApplication host = new ActApplication();
        private readonly Process sales = new Process { Name = "Sales" };
        private readonly Stage offer = new Stage { Name = "Offer" };
        private readonly Stage notice = new Stage { Name = "Notice" };
        /// <summary>
        /// The three opportunities are hooked so that a test can act in the middle of a save run.
        /// </summary>
        private readonly HookedOpportunity[] opportunities = new HookedOpportunity[3];
        /// <summary>
        /// The count is 3 because it matches the three opportunities in the current lookup.
        /// </summary>
        private readonly string confirmation = string.Format(Strings.DoYouReallyWishToUpdate0OpportunitiesInYourCurrentLookup, 3);
        private OppdaterForm form;
        /// <summary>
        /// Holds the first exception raised in any step, and Run rethrows it once the dialog has
        /// closed.
        /// </summary>
        private Exception failure;

        public OppdaterFormTests()
        {
            // Uses the same view key that the example uses by default, so the dialog opens without
            // a warning.
            host.CurrentViewName = StringTable.Get(744);
            sales.Stages.AddRange(new[] { new Stage { Name = "Lead" }, offer });
            Process renewal = new Process { Name = "Renewal" };
            renewal.Stages.Add(notice);
            // Sales is added before Renewal, so any sorted order seen in the dialog comes from the
            // form.
            host.ActFramework.StageManager.ActiveProcesses.AddRange(new[] { sales, renewal });
            // The statuses are enum values 0 to 2: Open, ClosedWon, ClosedLost. Every opportunity
            // starts on the Notice stage.
            for (int i = 0; i < 3; i++)
            {
                // Each starts with another status, so no status case can pass by leaving them all.
                opportunities[i] = new HookedOpportunity { Status = (OpportunityStatus)i, Stage = notice };
                host.ApplicationState.CurrentOpportunities.Add(opportunities[i]);
            }
            // The add-in's command becomes DropDownItems[0], which Run clicks.
            new OppdaterAddIn().OnLoad(host);
        }

        [Fact]
        public void Start_TheHostsCommandOpensTheDialog()
        {
            Run(Do(() => form.Close()));
        }

        [Fact]
        public void Open_ShowsFirstStatusAndSortedActiveProcesses()
        {
            Run(Do(() =>
            {
                Assert.Equal(0, Find<ComboBox>(926).SelectedIndex);
                // Sorting is by name, so Renewal comes before Sales.
                Assert.Equal(new[] { "Renewal", "Sales" }, Find<ComboBox>(818).Items.Cast<object>().Select(p => p.ToString()));
                form.Close();
            }));
        }

        [Fact]
        public void Open_InAnotherView_WarnsAndClosesWithoutListingProcesses()
        {
            host.CurrentViewName = "Contacts";
            ComboBox processes = null;
            // The first step only waits until the form and its control exist. The control is
            // captured here so it can be checked after the dialog has closed.
            Run(() => form != null && (processes = Find<ComboBox>(818)) != null,
                Answer(Strings.YouMayOnlyAccessThisToolFromTheOpportunityDetailAndListView, DialogResult.OK));
            Assert.Empty(processes.Items);
        }

        [Fact]
        public void ChooseProcess_ListsOnlyItsStages()
        {
            Run(Do(() =>
            {
                // Renewal is selected first, then Sales. This shows that choosing a process
                // replaces the stage list rather than adding to it.
                Find<ComboBox>(818).SelectedIndex = 0;
                Find<ComboBox>(818).SelectedItem = sales;
                Assert.Equal(new[] { "Lead", "Offer" }, Find<ComboBox>(1130).Items.Cast<object>().Select(s => s.ToString()));
                form.Close();
            }));
        }

        [Fact]
        public void Tick_EnablesAndDisablesTheProcessPanel()
        {
            Run(Do(() =>
            {
                Assert.False(Find<Panel>(1186).Enabled);
                Find<CheckBox>(1164).Checked = true;
                Assert.True(Find<Panel>(1186).Enabled);
                Find<CheckBox>(1164).Checked = false;
                Assert.False(Find<Panel>(1186).Enabled);
                form.Close();
            }));
        }

        /// <summary>
        /// The status list index is one above the enum value, so index 2 gives ClosedWon. Index 0
        /// keeps each opportunity's own status, as the unticked test shows.
        /// </summary>
        [Theory]
        [InlineData(1, OpportunityStatus.Open)]
        [InlineData(2, OpportunityStatus.ClosedWon)]
        [InlineData(3, OpportunityStatus.ClosedLost)]
        [InlineData(4, OpportunityStatus.Inactive)]
        public void Update_SavesTheChosenStatusAndStageInEachOpportunity(int index, OpportunityStatus status)
        {
            // A choice changed while the run goes on reaches none of the opportunities.
            opportunities[0].Saved = () => form.Invoke((Action)delegate
            {
                // These resets run after the first save, so the final assertion proves that the
                // run captured its choices before it started.
                Find<ComboBox>(926).SelectedIndex = 0;
                Find<ComboBox>(1130).SelectedIndex = 0;
                Find<CheckBox>(1164).Checked = false;
            });
            Run(Do(() =>
            {
                Find<ComboBox>(926).SelectedIndex = index;
                Find<CheckBox>(1164).Checked = true;
                Find<ComboBox>(818).SelectedItem = sales;
                Find<ComboBox>(1130).SelectedItem = offer;
                Find<Button>(840).PerformClick();
            }),
                Answer(confirmation, DialogResult.Yes),
                Answer(Strings.RecordsUpdatedSuccessfully, DialogResult.OK));
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.All(opportunities, o => Assert.Equal(Tuple.Create<OpportunityStatus?, Stage>(status, offer), Tuple.Create(o.SavedStatus, o.SavedStage)));
        }

        [Fact]
        public void Update_WithTheBoxTicked_AsksForAProcessThenAStageFirst()
        {
            Run(Do(() =>
            {
                Find<CheckBox>(1164).Checked = true;
                Find<Button>(840).PerformClick();
            }),
                Answer(Strings.PleaseSelectAValidProcessBeforeContinuing, DialogResult.OK),
                Do(() =>
                {
                    Find<ComboBox>(818).SelectedItem = sales;
                    Find<Button>(840).PerformClick();
                }),
                Answer(Strings.PleaseSelectAValidStageBeforeContinuing, DialogResult.OK),
                Do(() => form.Close()));
            // Neither warning leads to a save, so every saved status stays null.
            Assert.All(opportunities, o => Assert.Null(o.SavedStatus));
        }

        [Fact]
        public void Update_AnsweredNo_ChangesNothing_AndFirstStatusUntickedKeepsEach()
        {
            Run(Do(() => Find<Button>(840).PerformClick()),
                Answer(confirmation, DialogResult.No),
                Do(() =>
                {
                    Assert.All(opportunities, o => Assert.Null(o.SavedStatus));
                    Find<Button>(840).PerformClick();
                }),
                Answer(confirmation, DialogResult.Yes),
                Answer(Strings.RecordsUpdatedSuccessfully, DialogResult.OK));
            // With the defaults, each opportunity keeps its own starting status (Open, ClosedWon,
            // ClosedLost) and its Notice stage.
            Assert.Equal(new OpportunityStatus?[] { OpportunityStatus.Open, OpportunityStatus.ClosedWon, OpportunityStatus.ClosedLost }, opportunities.Select(o => o.SavedStatus));
            Assert.All(opportunities, o => Assert.Same(notice, o.SavedStage));
        }

        [Fact]
        public void Cancel_KeepsWhatWasSaved_LeavesTheRest_AndTheDialogRunsAgain()
        {
            opportunities[0].Saved = () => form.Invoke((Action)delegate
            {
                // The hook clears itself, so only the first run is cancelled and the second run
                // completes.
                opportunities[0].Saved = delegate { };
                // During a run the update button is hidden while the progress bar and cancel
                // button are shown.
                Assert.Equal(new[] { false, true, true }, new Control[] { Find<Button>(840), Find<ProgressBar>(898), Find<Button>(876) }.Select(c => c.Visible));
                Find<Button>(876).PerformClick();
            });
            Run(Do(() =>
            {
                Find<ComboBox>(926).SelectedIndex = 2;
                Find<Button>(840).PerformClick();
            }),
                Answer(confirmation, DialogResult.Yes),
                Answer(Strings.ProcessWasCancelled, DialogResult.OK),
                Do(() =>
                {
                    // Only the first opportunity was saved before the cancel, so the other two
                    // remain null.
                    Assert.Equal(new OpportunityStatus?[] { OpportunityStatus.ClosedWon, null, null }, opportunities.Select(o => o.SavedStatus));
                    Find<Button>(840).PerformClick();
                }),
                Answer(confirmation, DialogResult.Yes),
                Answer(Strings.RecordsUpdatedSuccessfully, DialogResult.OK));
            Assert.All(opportunities, o => Assert.Equal(OpportunityStatus.ClosedWon, o.SavedStatus));
        }

        [Fact]
        public void Update_AnErrorInTheRun_ShowsItsMessageAndClosesTheDialog()
        {
            // The hook throws after base.Update, so the first two opportunities are already saved
            // when the error occurs.
            opportunities[1].Saved = () => { throw new InvalidOperationException("The record is locked."); };
            Run(Do(() => Find<Button>(840).PerformClick()),
                Answer(confirmation, DialogResult.Yes),
                Answer("The record is locked.", DialogResult.OK));
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        /// <summary>Picks the add-in's command and runs each step, in turn, until it returns true.</summary>
        private void Run(params Func<bool>[] steps)
        {
            int next = 0;
            // The one-minute deadline keeps a step that never returns true from hanging the test.
            // On the next tick, Try closes the forms.
            DateTime deadline = DateTime.Now.AddMinutes(1);
            using (Timer timer = new Timer { Interval = 10, Enabled = true })
            {
                timer.Tick += delegate
                {
                    // The last form seen is kept, so assertions can still read it after it has
                    // closed.
                    form = Application.OpenForms.OfType<OppdaterForm>().FirstOrDefault() ?? form;
                    Try(() =>
                    {
                        Assert.True(failure == null && DateTime.Now < deadline, "Stopped at step " + next);
                        // Several steps can complete in one tick. A step that returns false is
                        // retried on the next tick.
                        while (next < steps.Length && steps[next]())
                        {
                            next++;
                        }
                    });
                };
                // PerformClick returns only when the modal dialog closes. The timer keeps ticking
                // inside the dialog's message loop and inside any nested message box loops.
                host.Menu.DropDownItems[0].PerformClick();
            }
            if (failure != null)
            {
                throw failure;
            }
            // This catches a dialog that closed before every step ran.
            Assert.Equal(steps.Length, next);
        }

        /// <summary>Records the first failure and closes every open form, so that the run ends.</summary>
        private void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Later failures, which are often caused by the forced closing, do not replace the
                // first one.
                failure = failure ?? e;
                // The list is copied first because closing a form changes Application.OpenForms.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    open.Close();
                }
            }
        }

        /// <summary>Acts on the dialog outside the timer's tick, which waits while a message box is open.</summary>
        private Func<bool> Do(Action action)
        {
            return () =>
            {
                if (form != null)
                {
                    // The action is queued with BeginInvoke, so a message box it opens does not
                    // block the tick that queued it.
                    form.BeginInvoke((Action)(() => Try(action)));
                }
                return form != null;
            };
        }

        /// <summary>Answers the open message box once it shows, after checking its text.</summary>
        private static Func<bool> Answer(string message, DialogResult answer)
        {
            return () =>
            {
                // Boxes that already have a result are skipped, because they are closing and must
                // not be answered twice.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => MessageText.DeclaringType.IsInstanceOfType(f) && f.DialogResult == DialogResult.None);
                if (box == null)
                {
                    return false;
                }
                Assert.Equal(message, MessageText.GetValue(box));
                // Setting DialogResult on the modal box closes it with that answer.
                box.DialogResult = answer;
                return true;
            };
        }

        private T Find<T>(int id) where T : Control
        {
            // Searches all nested controls by name, using the string table key, and takes the
            // first match. It throws if there is no match.
            return (T)form.Controls.Find(StringTable.Get(id), true)[0];
        }

        private class HookedOpportunity : Opportunity
        {
            public Action Saved = delegate { };

            public override void Update()
            {
                base.Update();
                // The hook runs after base.Update, so this opportunity's saved values are already
                // recorded when the hook acts or throws.
                Saved();
            }
        }
    }
}
