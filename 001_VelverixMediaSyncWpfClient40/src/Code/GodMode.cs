/*
 * A lazily created single instance counts clicks and, when the count reaches seven, sets Active
 * and raises Activated.
 */
namespace Velverix.MediaSync.WpfClient40.Code
{
    /// <summary>
    /// Enables god mode after 7 clicks
    /// </summary>
    public class GodMode
    {
        private static GodMode _instance;
        private int clicks;
        public bool Active { get; private set; }
        public event GodModeEventHandler Activated;

        public static GodMode Instance
        {
            get
            {
                if (_instance == null) _instance = new GodMode();

                return _instance;
            }
        }

        private GodMode()
        {
            clicks = 0;
            Active = false;
        }

        public void AddClick()
        {
            // Fires only when the count equals seven exactly; clicks eight onward do nothing until
            // ResetClicks.
            if ((++clicks) == 7)
            {
                Active = true;
                Activated?.Invoke(this, null);
            }
        }

        public void ResetClicks()
        {
            // Active is left unchanged, so a reset never turns the mode off.
            clicks = 0;
        }
    }
}
