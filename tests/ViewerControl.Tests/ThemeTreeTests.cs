/*
 * Checks that MainWindow's private static ApplyDarkTheme, called by reflection, restyles a control
 * tree while controls passed to Theme.Lock keep their own colours and border. The tree mixes
 * locked and plain tab pages and text boxes, so one run shows both that a lock holds and that the
 * pass still descends into a locked control's children.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ViewerControl.Desktop;
using Xunit;

namespace ViewerControl.Tests
{
    /// <summary>The window's dark pass (MainWindow.ApplyDarkTheme → StyleThemeTree) and Theme.Lock.</summary>
    public class ThemeTreeTests
    {
        [Fact]
        public void ALockedControlKeepsItsColoursWhileItsChildrenAreStyled()
        {
            using (Panel root = new Panel())
            {
                TabControl tabs = new TabControl();
                // UseVisualStyleBackColor is off so the red BackColor is the page's real
                // background, making any overwrite visible.
                TabPage lockedTab = new TabPage { BackColor = Color.Red, UseVisualStyleBackColor = false }, plainTab = new TabPage();
                TextBox inner = new TextBox { BorderStyle = BorderStyle.Fixed3D };
                TextBox lockedBox = new TextBox { BackColor = Color.Yellow, ForeColor = Color.Blue, BorderStyle = BorderStyle.Fixed3D };
                lockedTab.Controls.Add(inner);
                tabs.TabPages.AddRange(new[] { lockedTab, plainTab });
                root.Controls.AddRange(new Control[] { tabs, lockedBox });
                Theme.Lock(lockedTab);
                Theme.Lock(lockedBox);

                typeof(MainWindow).GetMethod("ApplyDarkTheme", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { root });

                Assert.Equal(Color.Red, lockedTab.BackColor);
                Assert.Equal(new[] { Color.Yellow, Color.Blue }, new[] { lockedBox.BackColor, lockedBox.ForeColor });
                Assert.Equal(BorderStyle.Fixed3D, lockedBox.BorderStyle);
                // Inside the locked page the pass still reaches the text box.
                Assert.Equal(new[] { Theme.FieldBg, Theme.Ink }, new[] { inner.BackColor, inner.ForeColor });
                // The unlocked box's Fixed3D border becomes FixedSingle, while the locked box
                // keeps Fixed3D.
                Assert.Equal(BorderStyle.FixedSingle, inner.BorderStyle);
                Assert.Equal(Theme.Panel, plainTab.BackColor);
            }
        }
    }
}
