/*
 * Checks that the shared GodMode.Instance raises Activated on the seventh AddClick after
 * ResetClicks, not again on an eighth click, and again after another reset and seven clicks. The
 * handler is detached in finally so later users of the singleton are not counted.
 */
using Velverix.MediaSync.WpfClient40.Code;
using Xunit;

namespace MediaSync.Tests
{
    public class GodModeTests
    {
        [Fact]
        public void ActivatedOnTheSeventhClickAndAgainAfterReset()
        {
            int activations = 0;
            GodModeEventHandler handler = (sender, e) => activations++;
            // Reset before subscribing, because the singleton may still hold clicks left by
            // earlier code.
            GodMode.Instance.ResetClicks();
            GodMode.Instance.Activated += handler;
            try
            {
                for (int i = 0; i < 6; i++)
                {
                    GodMode.Instance.AddClick();
                }
                Assert.Equal(0, activations);
                GodMode.Instance.AddClick();
                // The eighth click must not raise Activated again: the count stays 1.
                GodMode.Instance.AddClick();
                Assert.Equal(1, activations);
                Assert.True(GodMode.Instance.Active);

                GodMode.Instance.ResetClicks();
                for (int i = 0; i < 7; i++)
                {
                    GodMode.Instance.AddClick();
                }
                Assert.Equal(2, activations);
            }
            finally
            {
                GodMode.Instance.Activated -= handler;
            }
        }
    }
}
