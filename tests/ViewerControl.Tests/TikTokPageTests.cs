/*
 * Drives MainWindow's TikTok triggers page and account page against a WebServiceStandIn for one
 * streamer. Rules are seeded straight through TikTokCommand("save") and read back through
 * TikTokCommand("status"), so each test can compare what the grid shows with what the service
 * stored. Helpers such as TriggersPage, RoseSelected, AddEffect and Save wrap the UI steps and
 * wait on the page's status text, since the service answers asynchronously. SetPlan changes the
 * tier the service reports, which decides the allowed trigger kinds, effects per trigger and
 * enabled triggers. The account tests start the status poll themselves and complete sign-in by
 * posting to the service's link page.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using ViewerControl.Desktop;
using Xunit;
using static ViewerControl.Tests.MainWindowHarness;

namespace ViewerControl.Tests
{
    /// <summary>
    /// The TikTok triggers page and the TikTok account page in MainWindow, against the web
    /// service's stand-in, behind the gates. The plan is the one the service reports: Free, unless
    /// the test sets the stand-in's plan through its own control.
    /// </summary>
    [Collection("web-viewer.json")]
    public class TikTokPageTests
    {
        /// <summary>
        /// Every test's WebServiceStandIn is created for this streamer id.
        /// </summary>
        private const string Streamer = "2b3c4d5e6f708192a3b4c5d6e7f80910";

        /// <summary>Sets the plan the stand-in reports for every account (it takes no payment).</summary>
        private static void SetPlan(WebServiceStandIn service, string tier)
        {
            using (var web = new WebClient()) web.UploadString(service.Url + "stand-in/plan?tier=" + tier, "");
        }

        private static WebViewerClient Web(MainWindow window) { return (WebViewerClient)Field(window, "webViewer"); }

        /// <summary>A rule as the trigger editor sends it, saved straight to the service.</summary>
        private static void Seed(MainWindow window, string id, string kind, string giftId, bool enabled, params string[] effects)
        {
            // Fills every field of a rule: the first effect doubles as effectId and effectName,
            // threshold is 1, countMode is everyone, and each listed effect has no amount. At
            // least one effect is needed because effects[0] is read. The effect id stands in for
            // the name, so seeded rows show tp_spawn_keese where editor-made rows show Spawn
            // Keese.
            Web(window).TikTokCommand("save", new Dictionary<string, object> { { "rule", new Dictionary<string, object> {
                { "id", id }, { "gameId", "twilight_princess_dusklight" }, { "kind", kind }, { "giftId", giftId }, { "threshold", 1 }, { "triggerName", "" },
                { "enabled", enabled }, { "effectId", effects[0] }, { "effectName", effects[0] }, { "amount", null }, { "countMode", "everyone" },
                { "effects", effects.Select(e => new Dictionary<string, object> { { "effectId", e }, { "effectName", e }, { "amount", null } }).ToArray() } } } });
        }

        private static List<Dictionary<string, object>> Rules(MainWindow window)
        {
            // Each entry of the reply's rules value is cast to a dictionary; an entry of another
            // type would throw InvalidCastException.
            return ((System.Collections.IEnumerable)Web(window).TikTokCommand("status")["rules"]).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>Opens the TikTok triggers tab and waits for the gifts and the plan from the service.</summary>
        private static Panel TriggersPage(MainWindow window)
        {
            Call(window, "ShowPage", "tiktok");
            Panel page = Named<Panel>(window, "TikTok triggers");
            Control plan = Named<Control>(page, "TikTok plan allowance");
            // The page counts as ready once the catalog lists the service's 4 gifts and the plan
            // control has an AccessibleDescription.
            WaitFor(() => Named<ListBox>(page, "TikTok gift catalog").Items.Count == 4 && plan.AccessibleDescription != null);
            return page;
        }

        private static Label Status(Panel page) { return Named<Label>(page, "TikTok trigger status"); }

        private static DataGridView Grid(Panel page) { return Named<DataGridView>(page, "TikTok triggers"); }

        private static string[] Rows(Panel page)
        {
            // Each row becomes its Effect cell text, the one-line summary the tests compare.
            return Grid(page).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["Effect"].Value)).ToArray();
        }

        private static void Select(Panel page, int row)
        {
            DataGridView grid = Grid(page);
            // Clearing first leaves exactly one row selected, so buttons that act on the selection
            // act on that row.
            grid.ClearSelection();
            grid.Rows[row].Selected = true;
        }

        /// <summary>The triggers tab with one saved Rose trigger (on, Spawn Keese), selected.</summary>
        private static Panel RoseSelected(MainWindow window)
        {
            // Seeding before the page opens lets the grid's first load already hold the rule.
            Seed(window, "a1", "gift", "5655", true, "tp_spawn_keese");
            Panel page = TriggersPage(window);
            WaitFor(() => Grid(page).Rows.Count == 1);
            Select(page, 0);
            return page;
        }

        /// <summary>Waits for a command's answer to land in the status line.</summary>
        private static void Done(Panel page, string text)
        {
            // Passes once the status is non-empty and differs from the text it had before the
            // command, so an answer that repeats the old text would never satisfy the wait.
            WaitFor(() => Status(page).Text.Length > 0 && Status(page).Text != text);
        }

        private static Panel Editor(Panel page) { return Named<Panel>(page, "TikTok gift trigger editor"); }

        /// <summary>Picks the effect as the effect drawer does, sets its amount and adds it.</summary>
        private static void AddEffect(Panel editor, string effectId, int amount = 0)
        {
            ComboBox choose = Named<ComboBox>(editor, "TikTok effect to add");
            // ShowEffect is found on the combo's runtime type and picks the effect as the effect
            // drawer would.
            choose.GetType().GetMethod("ShowEffect").Invoke(choose, new object[] { effectId });
            // An amount of 0 leaves the amount field as it is; Iron Boots is added that way below
            // and shows no × amount in its row.
            if (amount > 0) Named<NumericUpDown>(editor, "TikTok new effect amount").Value = amount;
            Named<Button>(editor, "Add TikTok gift effect").PerformClick();
        }

        private static void Save(Panel page)
        {
            // The status before the click is kept so Done can tell the save's answer from it.
            string before = Status(page).Text;
            Named<Button>(Editor(page), "Save TikTok gift trigger").PerformClick();
            Done(page, before);
        }

        [Fact]
        public void ThePageListsTheServiceGiftsAndRulesAndRefreshesGifts()
        {
            using (var service = new WebServiceStandIn(Streamer))
                OnWindow(window =>
                {
                    Seed(window, "a1", "gift", "5655", true, "tp_spawn_keese");
                    Seed(window, "a2", "likes", "", false, "tp_iron_boots");
                    Panel page = TriggersPage(window);
                    ListBox gifts = Named<ListBox>(page, "TikTok gift catalog");
                    // The catalog shows each gift as name, coin cost and id.
                    Assert.Equal(new[] { "GG · 1 coin · #6064", "Ice Cream Cone · 1 coin · #5827", "Rose · 1 coin · #5655", "TikTok · 1 coin · #5269" }, gifts.Items.Cast<object>().Select(Convert.ToString));
                    WaitFor(() => Grid(page).Rows.Count == 2);
                    // Rows follow the seeding order; the likes rule has no gift, so its summary
                    // reads LIVE likes and counts likes.
                    Assert.Equal(new[] { "Rose. Rose × 1 → 1 effect: tp_spawn_keese. On", "LIVE likes. 1 like → 1 effect: tp_iron_boots. Off" }, Rows(page));
                    Assert.Equal("2 triggers · 1 off", Named<Label>(page, "TikTok trigger count").Text);
                    // Only the enabled Rose trigger counts against Free's allowance of 5, giving 1
                    // of 5.
                    Assert.Equal("1 of 5 triggers on", Named<Control>(page, "TikTok plan allowance").AccessibleDescription);
                    // Search narrows the list; a refresh reads the catalog again.
                    Named<TextBox>(page, "Search TikTok gifts").Text = "ros";
                    Assert.Single(gifts.Items);
                    Named<TextBox>(page, "Search TikTok gifts").Text = "";
                    Label info = Named<Label>(page, "TikTok gift catalog status");
                    // The catalog status is blanked first, so the wait below sees the refresh's
                    // own answer.
                    info.Text = "";
                    Named<Button>(page, "Refresh TikTok gifts").PerformClick();
                    WaitFor(() => info.Text.Length > 0);
                    Assert.StartsWith("4 gifts", info.Text);
                    Assert.Equal(4, gifts.Items.Count);
                });
        }

        [Fact]
        public void ADamagedGiftIconIsSkippedAndTheNextIconStillLoads()
        {
            // Gift icons are read from this folder under the base directory, one PNG per gift id.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiktok-gift-images");
            Directory.CreateDirectory(folder);
            // The catalog lists Rose (5655) before GG (6064), so the damaged icon is read first.
            string damaged = Path.Combine(folder, "5655.png"), intact = Path.Combine(folder, "6064.png");
            // A text file under a .png name is the damaged icon; a real 8 by 8 PNG is the intact
            // one.
            File.WriteAllText(damaged, "not an image");
            using (var icon = new Bitmap(8, 8)) icon.Save(intact, ImageFormat.Png);
            try
            {
                using (var service = new WebServiceStandIn(Streamer))
                    OnWindow(window =>
                    {
                        ListBox gifts = Named<ListBox>(TriggersPage(window), "TikTok gift catalog");
                        // LoadedImageCount is read through its getter by name; a count of 1 means
                        // the damaged Rose icon was skipped and GG's still loaded.
                        WaitFor(() => (int)Call(gifts, "get_LoadedImageCount") == 1);
                    });
            }
            finally { File.Delete(damaged); File.Delete(intact); }
        }

        [Fact]
        public void AGiftTriggerIsCreatedWithItsEffectAmountAndCountMode()
        {
            using (var service = new WebServiceStandIn(Streamer))
                OnWindow(window =>
                {
                    Panel page = TriggersPage(window);
                    ListBox gifts = Named<ListBox>(page, "TikTok gift catalog");
                    // Rose is found by its display text rather than a fixed index.
                    gifts.SelectedIndex = gifts.Items.Cast<object>().ToList().FindIndex(x => x.ToString().StartsWith("Rose"));
                    Named<Button>(page, "Open TikTok gift trigger").PerformClick();
                    Panel editor = Editor(page);
                    AddEffect(editor, "tp_spawn_keese", 3);
                    Named<NumericUpDown>(editor, "Gift trigger threshold").Value = 5;
                    // Index 1 of the count mode is stored as individual and shown as each viewer,
                    // as the row and rule below show.
                    Named<ComboBox>(editor, "Trigger count mode").SelectedIndex = 1;
                    Named<TextBox>(editor, "Gift trigger name").Text = "Rose rain";
                    Save(page);
                    Assert.Equal("Saved Rose rain · 1 effect.", Status(page).Text);
                    Assert.Null(Editor(page));
                    Assert.Equal(new[] { "Rose rain. Rose × 5 · each viewer → 1 effect: Spawn Keese × 3. On" }, Rows(page));
                    Dictionary<string, object> rule = Rules(window).Single();
                    // The stored rule mirrors the editor: kind gift, Rose's 5655, threshold 5, the
                    // name, enabled, individual, and the single effect's id and amount 3 copied to
                    // the top-level fields.
                    Assert.Equal(new object[] { "gift", "5655", 5, "Rose rain", true, "individual", "tp_spawn_keese", 3 },
                        new[] { rule["kind"], rule["giftId"], rule["threshold"], rule["triggerName"], rule["enabled"], rule["countMode"], rule["effectId"], rule["amount"] });
                });
        }

        [Fact]
        public void ATriggerIsCreatedForEachOtherKindThePlanAllows()
        {
            using (var service = new WebServiceStandIn(Streamer))
            {
                // Ultimate is set before the window opens, so the first plan read already allows
                // every kind.
                SetPlan(service, "ultimate");
                OnWindow(window =>
                {
                    Panel page = TriggersPage(window);
                    ComboBox kind = Named<ComboBox>(page, "TikTok trigger type");
                    // On Ultimate the kinds carry no tier suffix, unlike the Free list checked in
                    // the refusal test.
                    Assert.Equal(new[] { "Gift", "Likes", "Follow", "Share", "Join", "Comment" }, kind.Items.Cast<object>().Select(Convert.ToString));
                    foreach (string name in new[] { "Likes", "Follow", "Share", "Join", "Comment" })
                    {
                        // Choosing the kind opens its editor.
                        kind.SelectedIndex = kind.FindStringExact(name);
                        Panel editor = Editor(page);
                        // Only comment triggers have a text field to fill.
                        if (name == "Comment") Named<TextBox>(editor, "Trigger comment text").Text = "!rain";
                        Named<NumericUpDown>(editor, "Gift trigger threshold").Value = 10;
                        AddEffect(editor, "tp_spawn_keese", 2);
                        AddEffect(editor, "tp_iron_boots");
                        Save(page);
                        Assert.Equal("Saved " + name.ToLowerInvariant() + " trigger · 2 effects.", Status(page).Text);
                    }
                    var rules = Rules(window);
                    Assert.Equal(new[] { "likes", "follow", "share", "join", "comment" }, rules.Select(r => r["kind"]));
                    // Every rule has threshold 10, is on, counts everyone and holds both effects.
                    Assert.All(rules, r => Assert.Equal(new object[] { 10, true, "everyone", 2 }, new[] { r["threshold"], r["enabled"], r["countMode"], ((System.Collections.ICollection)r["effects"]).Count }));
                    Assert.Equal("!rain", rules[4]["commentText"]);
                    WaitFor(() => Grid(page).Rows.Count == 5);
                    // Only the summary after the first ". " is compared; the comment kind shows
                    // its text in quotes, and Iron Boots, added without an amount, has no ×.
                    Assert.Equal("“!rain” × 10 → 2 effects: Spawn Keese × 2, Iron Boots. On", Rows(page)[4].Substring(Rows(page)[4].IndexOf(". ") + 2));
                });
            }
        }

        [Fact]
        public void ASavedTriggerIsEdited()
        {
            using (var service = new WebServiceStandIn(Streamer))
                OnWindow(window =>
                {
                    Panel page = RoseSelected(window);
                    // Editing keeps the rule id a1, so the save replaces the rule instead of
                    // adding one, as the single rule below confirms.
                    Named<Button>(page, "Edit selected TikTok trigger").PerformClick();
                    Panel editor = Editor(page);
                    Named<NumericUpDown>(editor, "Gift trigger threshold").Value = 20;
                    Named<TextBox>(editor, "Gift trigger name").Text = "Big cheer";
                    // The bundle amount changes the existing effect's amount, stored as 7.
                    Named<NumericUpDown>(editor, "TikTok bundle effect amount").Value = 7;
                    // Change gift goes back to the catalog; the gift picked there comes back into the editor.
                    Named<Button>(editor, "Change trigger gift").PerformClick();
                    // The editor is hidden while the catalog is used to pick a gift, and the open
                    // button reads Use this gift until then.
                    Assert.False(editor.Visible);
                    ListBox gifts = Named<ListBox>(page, "TikTok gift catalog");
                    // Index 0 is GG, id 6064, per the catalog order checked in the listing test.
                    gifts.SelectedIndex = 0;
                    Button use = Named<Button>(page, "Open TikTok gift trigger");
                    Assert.Equal("Use this gift", use.Text);
                    use.PerformClick();
                    Assert.True(editor.Visible);
                    Assert.Equal("GG", Named<Label>(editor, "Selected trigger gift name").Text);
                    Save(page);
                    Assert.Equal("Saved Big cheer · 1 effect.", Status(page).Text);
                    Assert.Equal(new[] { "Big cheer. GG × 20 → 1 effect: tp_spawn_keese × 7. On" }, Rows(page));
                    Dictionary<string, object> rule = Rules(window).Single();
                    Assert.Equal(new object[] { "a1", "6064", 20, "Big cheer", 7 }, new[] { rule["id"], rule["giftId"], rule["threshold"], rule["triggerName"], rule["amount"] });
                });
        }

        [Fact]
        public void ATriggerIsTurnedOffAndOn()
        {
            using (var service = new WebServiceStandIn(Streamer))
                OnWindow(window =>
                {
                    Panel page = RoseSelected(window);
                    Button toggle = Named<Button>(page, "Turn off selected TikTok mapping");
                    toggle.PerformClick();
                    // Passing an empty string makes any non-empty status count as the answer.
                    Done(page, "");
                    Assert.Equal("Rose is off. Its effects are kept.", Status(page).Text);
                    Assert.False((bool)Rules(window).Single()["enabled"]);
                    Assert.Equal("Turn on", toggle.Text);
                    toggle.PerformClick();
                    // The second wait is keyed on the first answer so it waits for the new one.
                    Done(page, "Rose is off. Its effects are kept.");
                    Assert.Equal("Rose is on.", Status(page).Text);
                    Assert.True((bool)Rules(window).Single()["enabled"]);
                    Assert.EndsWith(". On", Rows(page)[0]);
                });
        }

        [Fact]
        public void ATriggerIsRemovedOnlyAfterConfirmation()
        {
            using (var service = new WebServiceStandIn(Streamer))
                OnWindow(window =>
                {
                    Panel page = RoseSelected(window);
                    Button remove = Named<Button>(page, "Remove selected TikTok trigger");
                    // Builds a handler that checks the dialog's title before pressing the given
                    // button.
                    Func<string, Action<Form>> confirm = button => box => { Assert.Equal("Remove TikTok trigger", box.Text); Press(button)(box); };
                    // Pressing No leaves the rule in place.
                    Answering(remove.PerformClick, confirm("No"));
                    Assert.Single(Rules(window));
                    Answering(remove.PerformClick, confirm("Yes"));
                    Done(page, "");
                    Assert.Equal("Removed “Rose”.", Status(page).Text);
                    Assert.Empty(Rules(window));
                    Assert.Empty(Rows(page));
                });
        }

        [Fact]
        public void TheFreePlanRefusesOtherKindsExtraEffectsAndASixthTrigger()
        {
            using (var service = new WebServiceStandIn(Streamer))
                OnWindow(window =>
                {
                    // Five enabled gift triggers fill Free's allowance before the page opens.
                    for (int i = 1; i <= 5; i++) Seed(window, "g" + i, "gift", "5655", true, "tp_spawn_keese");
                    Panel page = TriggersPage(window);
                    ComboBox kind = Named<ComboBox>(page, "TikTok trigger type");
                    // On Free each kind beyond Gift is labelled with the lowest tier that allows
                    // it.
                    Assert.Equal(new[] { "Gift", "Likes · Pro", "Follow · Ultimate", "Share · Ultimate", "Join · Ultimate", "Comment · Ultimate" }, kind.Items.Cast<object>().Select(Convert.ToString));

                    // A likes trigger can only be saved turned off.
                    kind.SelectedIndex = 1;
                    Panel editor = Editor(page);
                    Label message = Named<Label>(editor, "TikTok bundle help");
                    Assert.Equal("Likes requires Pro or Ultimate. You can save it disabled.", message.Text);
                    AddEffect(editor, "tp_iron_boots");
                    // The first save, still enabled, only changes the help text; turning Enabled
                    // off lets the next save through.
                    Named<Button>(editor, "Save TikTok gift trigger").PerformClick();
                    Assert.Equal("Your verified plan must allow likes triggers. You can save this trigger disabled.", message.Text);
                    Named<CheckBox>(editor, "Gift trigger enabled").Checked = false;
                    Save(page);
                    Assert.Equal("Saved likes trigger · 1 effect.", Status(page).Text);
                    WaitFor(() => Grid(page).Rows.Count == 6);
                    Select(page, 5);
                    Named<Button>(page, "Turn on selected TikTok mapping").PerformClick();
                    // Turning it on from the grid is refused with the plan's reason, read right
                    // after the click without a wait.
                    Assert.Equal("LIVE likes can't be switched on: Likes triggers need Pro or Ultimate.", Status(page).Text);

                    // A gift trigger holds one effect, and a sixth one turned on is refused by the service.
                    kind.SelectedIndex = 0;
                    ListBox gifts = Named<ListBox>(page, "TikTok gift catalog");
                    gifts.SelectedIndex = 0;
                    Named<Button>(page, "Open TikTok gift trigger").PerformClick();
                    editor = Editor(page);
                    AddEffect(editor, "tp_spawn_keese", 1);
                    Assert.Equal("1 / 1", Named<Label>(editor, "TikTok gift effect count").Text);
                    // One effect fills a Free gift trigger: the count reads 1 / 1 and Add is
                    // disabled.
                    Assert.False(Named<Button>(editor, "Add TikTok gift effect").Enabled);
                    message = Named<Label>(editor, "TikTok bundle help");
                    Assert.Equal("More than one effect per trigger needs Ultimate.", message.Text);
                    Named<Button>(editor, "Save TikTok gift trigger").PerformClick();
                    // This refusal comes back from the service, so the help text is waited on; the
                    // rule count stays 6, the five gifts plus the disabled likes trigger.
                    WaitFor(() => message.Text.StartsWith("Your Free plan"));
                    Assert.Equal("Your Free plan allows 5 enabled triggers. Turn one off first.", message.Text);
                    Assert.Equal(6, Rules(window).Count);
                });
        }

        /// <summary>Completes the TikTok sign-in in the browser: the service's link page, with the account name.</summary>
        private static void SignInInBrowser(MainWindow window, string name)
        {
            WebViewerClient web = Web(window);
            // TikTokLinkUrl turns the link command's answer into the sign-in page URL; its ticket
            // query value is posted back with the name, as a browser form would.
            Uri link = new Uri(web.TikTokLinkUrl(web.TikTokCommand("link")));
            using (var browser = new WebClient())
                browser.UploadValues(link.GetLeftPart(UriPartial.Path), new NameValueCollection { { "ticket", link.Query.Substring("?ticket=".Length) }, { "name", name } });
        }

        /// <summary>Starts the TikTok status poll, as the app does once its startup checks let it start.</summary>
        private static void StartPolling(MainWindow window) { Call(window, "StartTikTokStatus"); }

        [Fact]
        public void TheAccountPageLinksConnectsDisconnectsAndUnlinks()
        {
            using (var service = new WebServiceStandIn(Streamer))
                OnWindow(window =>
                {
                    // The account page's state comes from the status poll, so the poll is started
                    // first.
                    StartPolling(window);
                    Call(window, "ShowPage", "tiktok-account");
                    Panel page = Named<Panel>(window, "TikTok account connection");
                    Label details = Named<Label>(page, "TikTok connection status"), result = Named<Label>(page, "TikTok account action result");
                    WaitFor(() => details.Text.StartsWith("Log in to TikTok to link your account"));
                    Assert.False(Titled<Button>(page, "Connect LIVE").Enabled || Titled<Button>(page, "Disconnect").Enabled || Titled<Button>(page, "Unlink account").Enabled);

                    // The service's sign-in link goes to the browser (none here, which the page reports).
                    Titled<Button>(page, "Log in to TikTok").PerformClick();
                    WaitFor(() => result.Text != "Working...");
                    // Either the browser opened, or launching it failed and the page shows the
                    // message of Win32Exception(2).
                    Assert.Contains(result.Text, new[] { "Complete TikTok sign-in in your browser. This page updates automatically.", new Win32Exception(2).Message });
                    SignInInBrowser(window, "dusk.tester");
                    WaitFor(() => details.Text.StartsWith("Signed in as @dusk.tester\nLIVE disconnected."));

                    Titled<Button>(page, "Connect LIVE").PerformClick();
                    WaitFor(() => details.Text.StartsWith("Signed in as @dusk.tester\nLIVE connected."));
                    // tiktokPresence carries the handle and the LIVE state, and changes to TIKTOK
                    // once unlinked.
                    Assert.Equal("@dusk.tester · CONNECTED", Field(window, "tiktokPresence"));
                    Assert.False(Titled<Button>(page, "Connect LIVE").Enabled);

                    Titled<Button>(page, "Disconnect").PerformClick();
                    WaitFor(() => details.Text.StartsWith("Signed in as @dusk.tester\nLIVE disconnected."));
                    Assert.Equal("@dusk.tester · DISCONNECTED", Field(window, "tiktokPresence"));
                    // Disconnecting also raises a notice card titled TikTok disconnected.
                    Assert.Equal("TikTok disconnected", ((SideStatusCard)Field(window, "noticeCard")).Title);

                    Titled<Button>(page, "Unlink account").PerformClick();
                    WaitFor(() => details.Text.StartsWith("Log in to TikTok to link your account"));
                    Assert.Equal("TIKTOK · DISCONNECTED", Field(window, "tiktokPresence"));
                    Assert.False(Titled<Button>(page, "Unlink account").Enabled);
                });
        }

        [Fact]
        public void ConnectLiveIsRefusedWhileTheTriggersExceedThePlan()
        {
            using (var service = new WebServiceStandIn(Streamer))
            {
                SetPlan(service, "ultimate");
                OnWindow(window =>
                {
                    // The likes trigger is enabled while Ultimate allows it; dropping to Free
                    // afterwards leaves it over the plan.
                    Seed(window, "l1", "likes", "", true, "tp_iron_boots");
                    SignInInBrowser(window, "dusk.tester");
                    // The subscription ends: the service reports Free, and the likes trigger is over it.
                    SetPlan(service, "free");
                    // Polling starts after the plan change, so the first status it reads is
                    // already Free.
                    StartPolling(window);
                    Call(window, "ShowPage", "tiktok-account");
                    Panel page = Named<Panel>(window, "TikTok account connection");
                    Label details = Named<Label>(page, "TikTok connection status");
                    WaitFor(() => details.Text.StartsWith("Signed in as @dusk.tester\nLIVE connection paused."));
                    Form dialog = null;
                    // The block dialog appears on its own from the poll; the wait stores it in
                    // dialog as it checks.
                    WaitFor(() => (dialog = (Form)Field(window, "tiktokPlanBlockDialog")) != null);
                    Assert.Contains("1 enabled mapping(s) use events outside this plan: Likes. Turn those mappings off too.", Named<Label>(dialog, "TikTok plan connection explanation").Text);
                    Named<Button>(dialog, "Dismiss TikTok plan warning").PerformClick();
                    // Dismissing clears the field, so the Connect LIVE click below must open a new
                    // dialog.
                    Assert.Null(Field(window, "tiktokPlanBlockDialog"));

                    // Connect LIVE shows the dialog again instead of connecting.
                    Titled<Button>(page, "Connect LIVE").PerformClick();
                    dialog = (Form)Field(window, "tiktokPlanBlockDialog");
                    Assert.NotNull(dialog);
                    // running stays false: the click opened the dialog instead of starting the
                    // connection.
                    Assert.False((bool)Web(window).TikTokCommand("status")["running"]);

                    // Edit TikTok mappings leads to the triggers, where turning it off clears the block.
                    Named<Button>(dialog, "Edit TikTok mappings").PerformClick();
                    // Edit TikTok mappings moves to the triggers page, which TriggersPage waits
                    // on.
                    Panel triggers = TriggersPage(window);
                    WaitFor(() => Grid(triggers).Rows.Count == 1);
                    Select(triggers, 0);
                    Named<Button>(triggers, "Turn off selected TikTok mapping").PerformClick();
                    Done(triggers, "");
                    Call(window, "ShowPage", "tiktok-account");
                    // With the only over-plan trigger off, the next status is no longer paused,
                    // and Connect LIVE then connects.
                    WaitFor(() => details.Text.StartsWith("Signed in as @dusk.tester\nLIVE disconnected."));
                    Titled<Button>(page, "Connect LIVE").PerformClick();
                    WaitFor(() => details.Text.StartsWith("Signed in as @dusk.tester\nLIVE connected."));
                });
            }
        }
    }
}
