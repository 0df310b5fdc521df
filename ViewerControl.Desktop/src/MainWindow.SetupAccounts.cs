/*
 * Manages the settings page's account section: it builds the provider profile widgets, fills them
 * from the streamer account and the current TikTok status, and hides, parks or disposes the page.
 * CloseSetupPage only hides the page and moves it to parkedSetupPage, so RefreshSetupAccounts
 * keeps updating it. DiscardSetupPage clears every setup field and disposes the page. A refresh
 * writes identities only while the page still owns the current setup context. Failed actions are
 * reported through SetupFeedback.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.Globalization; using System.Linq; using System.Threading; using System.Windows.Forms;
namespace ViewerControl.Desktop {
  internal sealed partial class MainWindow:Form {
    void DiscardSetupPage(){
      // The page is taken before the fields are cleared, so a visible or parked page is still
      // removed and disposed.
      var parked=setupPage??parkedSetupPage;
      setupPage=parkedSetupPage=null;setupResume=null;setupPendingUpdateReason=null;refreshDesktopSignIn=null;setupPageContext=null;setupStatus=null;setupAccountStatus=null;
      setupMainProfile=setupTwitchProfile=setupYoutubeProfile=setupTikTokProfile=null;
      if(parked!=null){ Controls.Remove(parked); parked.Dispose(); }
    }
    /// <summary>
    /// Accepts only non-blank text of at most 120 characters with no control characters, and
    /// returns it trimmed. Anything else, including non-strings, gives null. The length is checked
    /// before trimming.
    /// </summary>
    static string AccountText(object value){var text=value as string;return !string.IsNullOrWhiteSpace(text)&&text.Length<=120&&!text.Any(char.IsControl)?text.Trim():null;}
    /// <summary>
    /// Avatar loads wait on the avatarSlots semaphore, and the finally block always returns the
    /// slot. The predicate reports the profile as live only while the window is not closing and the
    /// page still owns the setup context.
    /// </summary>
    SettingsAccountProfile SetupProfile(Panel page,string provider){return new SettingsAccountProfile(provider,uri=>{avatarSlots.Wait();try{return viewerAvatarLoader(uri);}finally{avatarSlots.Release();}},()=>!closing&&setupPageContext!=null&&OwnsSetupPage(page));}
    /// <summary>
    /// For example, streamer "s1", provider "twitch" and subject "abc" give "s1:twitch:abc". An
    /// empty subject gives no key.
    /// </summary>
    static string SetupProfilePhotoKey(StreamerAccountProfile account,string provider,string subject){return string.IsNullOrEmpty(subject)?null:account.StreamerId+":"+provider+":"+subject;}
    string SetupAccountDescription(){var account=webViewer.StreamerAccount;return account.Verified&&account.Available?"Sign in with any linked account on another PC to restore your settings and plan.":account.Verified?"Your saved profile is shown above. Check your internet connection; Viewer Link will retry automatically.":StreamerAccountDescription();}
    void RefreshSetupAccounts(){var page=setupPage??parkedSetupPage;if(page==null||page.IsDisposed)return;if(!webViewer.HasStreamerCredentials){if(setupAccountStatus!=null)setupAccountStatus.Text="Choose Twitch, YouTube or TikTok to create your profile, or sign in to an account you already linked.";if(refreshDesktopSignIn!=null)refreshDesktopSignIn();return;}
      // The account changed under this page, so every profile is reset to a neutral checking state
      // instead of showing another account's data.
      if(setupPageContext==null||!OwnsSetupPage(page)){foreach(var profile in new[]{setupMainProfile,setupTwitchProfile,setupYoutubeProfile,setupTikTokProfile})if(profile!=null&&!profile.IsDisposed)profile.SetIdentity(null,"Checking account...",false,null,null);if(setupAccountStatus!=null)setupAccountStatus.Text="Account changed. Reopen Settings to refresh your linked accounts.";return;}
      var account=webViewer.StreamerAccount;
      // A TikTok status is used only if it was fetched for this same setup context, so a status
      // from an earlier page is ignored.
      var tikStatus=currentTikTokStatusContext==setupPageContext?currentTikTokStatus:null;
      var tikTokLinkedAccount=account.Accounts.FirstOrDefault(entry=>Convert.ToString(PlanValue(entry,"provider"))=="tiktok");
      if(setupMainProfile!=null){setupMainProfile.SetProvider(account.Provider);setupMainProfile.SetIdentity(account.Verified?account.DisplayName:null,account.Verified?account.Available?"Main account · profile connected":"Main account · last known":"Checking main account...",account.Verified&&account.Available,account.Verified?account.Avatar:null,account.Verified?account.StreamerId+":"+account.Provider+":"+account.ChannelId:null);}
      // TikTok entries are skipped when a live status exists, because the TikTok block below
      // overwrites that profile.
      foreach(var entry in account.Accounts){var provider=Convert.ToString(PlanValue(entry,"provider"));var profile=provider=="twitch"?setupTwitchProfile:provider=="youtube"?setupYoutubeProfile:provider=="tiktok"?setupTikTokProfile:null;if(profile==null||(provider=="tiktok"&&tikStatus!=null))continue;var linked=TikFlag(entry,"linked");var name=AccountText(PlanValue(entry,"displayName"));var subject=AccountText(PlanValue(entry,"subject"));profile.SetIdentity(linked?name:null,linked?(TikFlag(entry,"primary")?"Main account":"Linked to your profile"):account.Available?"Not linked":"Status unavailable",linked&&account.Available,linked?Convert.ToString(PlanValue(entry,"avatar")):null,linked?SetupProfilePhotoKey(account,provider,subject):null);}
      // The TikTok photo key prefers the linked account's subject and falls back to the status
      // username.
      if(setupAccountStatus!=null)setupAccountStatus.Text=SetupAccountDescription();bool tikLinked=TikFlag(tikStatus,"linked");string username=AccountText(PlanValue(tikStatus,"username")),display=AccountText(PlanValue(tikStatus,"displayName"));if(setupTikTokProfile!=null&&tikStatus!=null)setupTikTokProfile.SetIdentity(tikLinked?display??username:null,tikLinked?currentTikTokStatusAvailable?(tiktokConnected?"Account linked · LIVE connected":"Account linked · LIVE disconnected"):"Last known · service unavailable":"Not linked",tikLinked&&currentTikTokStatusAvailable,tikLinked?Convert.ToString(PlanValue(tikStatus,"avatar")):null,tikLinked?SetupProfilePhotoKey(account,"tiktok",AccountText(PlanValue(tikTokLinkedAccount,"subject"))??username):null);if(refreshDesktopSignIn!=null)refreshDesktopSignIn();}
    void CloseSetupPage(){var page=setupPage;if(page==null)return;setupPage=null;parkedSetupPage=page;page.Visible=false;}
    void SetupFeedback(string message){setupReport=message;if(setupStatus!=null&&!setupStatus.IsDisposed)setupStatus.Text=message;}
    /// <summary>
    /// Any exception is turned into a generic message on the page instead of escaping the handler.
    /// </summary>
    void SetupAction(Action action){try{action();}catch(Exception){SetupFeedback("The action could not finish. Check your connection and try again.");}}
    void SetupLink(string url){Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
  }
}
