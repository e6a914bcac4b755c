// Stand-in for the CRM host program's SDK (Act.UI): not the host, only the members that the
// plug-in and the example call. Whoever plays the host (the example, the tests) sets its state.
using System.Collections.Generic;
using System.Windows.Forms;
using Act.Framework.Opportunities;

namespace Act.UI
{
    /// <summary>What the host loads an add-in through.</summary>
    public interface IAddIn
    {
        void OnLoad(ActApplication application);
    }

    public class ActApplication
    {
        public ActApplication()
        {
            Instance = this;
        }

        /// <summary>The host that was started last.</summary>
        public static ActApplication Instance { get; private set; }

        public string CurrentViewName { get; set; }
        public ApplicationState ApplicationState { get; } = new ApplicationState();
        public ActFramework ActFramework { get; } = new ActFramework();

        /// <summary>The host's menu, where add-ins hand in their commands.</summary>
        public ToolStripMenuItem Menu { get; } = new ToolStripMenuItem();
    }

    public class ApplicationState
    {
        public OpportunityList CurrentOpportunities { get; } = new OpportunityList();
    }

    public class ActFramework
    {
        public ContactManager Contacts { get; } = new ContactManager();
        public StageManager StageManager { get; } = new StageManager();
    }

    public class ContactManager
    {
        /// <summary>The host has no contact fields to load here.</summary>
        public void GetMutableEntityFieldDescriptors()
        {
        }
    }

    public class StageManager
    {
        public List<Process> ActiveProcesses { get; } = new List<Process>();
    }
}
