using System;
using Act.Framework.Opportunities;
using Act.UI;
using Append2Field;
using StringProtection;

namespace Example
{
    /// <summary>
    /// Plays the host: sets up its lookup, processes and current view, loads the add-in, picks its
    /// command from the menu and prints what was saved once the dialog has closed.
    /// Usage: Example.exe [view], by default the opportunity list view.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            ActApplication host = new ActApplication();
            host.CurrentViewName = args.Length > 0 ? args[0] : StringTable.Get(744);
            foreach (string name in new[] { "Sales", "Renewal" })
            {
                Process process = new Process { Name = name };
                foreach (string stage in new[] { "Lead", "Offer", "Closing" })
                {
                    process.Stages.Add(new Stage { Name = name + " " + stage });
                }
                host.ActFramework.StageManager.ActiveProcesses.Add(process);
            }
            foreach (string name in new[] { "Boat", "Cabin", "Car" })
            {
                host.ApplicationState.CurrentOpportunities.Add(new Opportunity { Name = name });
            }

            new OppdaterAddIn().OnLoad(host);
            host.Menu.DropDownItems[0].PerformClick();

            foreach (Opportunity opportunity in host.ApplicationState.CurrentOpportunities)
            {
                Console.WriteLine("{0}: {1}, {2}", opportunity.Name, opportunity.SavedStatus, opportunity.SavedStage);
            }
        }
    }
}
