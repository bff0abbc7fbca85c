using System;
using Xunit;

namespace AdminIN.Tests
{
    // Starts that end before any visit: the error line, the window with the message, exit 2.
    public class ProgramTests
    {
        [Fact]
        public void An_option_not_understood_is_shown_and_exits_2()
        {
            using (Run v = new Run(Roots.New(), "--nonsense"))
            {
                Assert.Equal("error " + Texts.BadArgs("--nonsense"), v.Line("error "));
                // The window is open until its Close button is pressed.
                string window = Roots.Sh("xdotool", "search --sync --name \"^" + Texts.Title + "$\"").Trim().Split('\n')[0];
                Assert.False(v.P.WaitForExit(500));
                Roots.Sh("xdotool", "key --window " + window + " Return");
                Assert.Equal(2, v.Exit());
            }
        }
    }
}
