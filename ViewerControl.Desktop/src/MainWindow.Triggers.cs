/*
 * Builds the TikTok triggers tab: a plan header, a grid of saved triggers on the left, a
 * create/edit card on the right, and a footer with the status line and the on/off button. The
 * pieces are closures inside buildTikTokPane. They share fields such as busy, statusPending,
 * statusGeneration, lastRules, hoverRow, hoverPill, draftGiftId, choosingGift, editor, catalog and
 * the plan-access set. Every request goes through submit, which runs the command on a pool thread
 * and commits the reply on the UI thread only while the account context (and, for status reads,
 * the generation) still matches. renderPage turns a status reply into the header, access labels
 * and grid rows, and renderGifts refills the shared catalog. Selection changes feed updateDisable,
 * which keeps the toggle, edit and remove buttons in step.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Web.Script.Serialization; using System.Threading; using System.Windows.Forms; using System.Drawing;
namespace ViewerControl.Desktop {
internal sealed partial class MainWindow {
/// <summary>
/// List item for the kind combo and the gift list; ToString returns Name so both controls display
/// it, and Name is writable so renderPage can append a tier suffix to kind entries and then refresh
/// the combo.
/// </summary>
sealed class TikChoice { public string Id; public string Name; public override string ToString(){ return Name; } }
/// <summary>
/// allowedKinds is the set of trigger kinds the last plan reply permits, compared ordinally;
/// planKnown stays false until a plan reply yields at least one kind, and until then every access
/// check answers "not allowed".
/// </summary>
HashSet<string> allowedKinds=new HashSet<string>(StringComparer.Ordinal); bool planKnown=false;
/// <summary>
/// forgetCatalog is passed to resetTikTokPane and later decides whether the gift list is cleared or
/// only has its note replaced.
/// </summary>
void buildTikTokPane(bool forgetCatalog){
 Dictionary<string,object> tableData=resetTikTokPane(forgetCatalog);
 // Two columns split 48/52 percent and three rows: a fixed 32 px header, a stretching middle row
 // holding both cards, and a fixed 48 px footer.
 var page=new TableLayoutPanel(); page.Dock=DockStyle.Fill; page.BackColor=RalmevelUi.Window; page.Padding=new Padding(TikTokCardGap); page.ColumnCount=2; page.RowCount=3; page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48)); page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,32)); page.RowStyles.Add(new RowStyle(SizeType.Percent,100)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
 var header=new TableLayoutPanel(); header.Dock=DockStyle.Fill; header.BackColor=RalmevelUi.Window; header.ColumnCount=2; header.RowCount=1; header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); header.RowStyles.Add(new RowStyle(SizeType.Percent,100));
 // The summary of an empty plan dictionary gives the header text before the first status reply
 // arrives.
 planText=new Label(); planText.Dock=DockStyle.Fill; planText.AutoSize=false; planText.Font=RalmevelUi.FontOf(RalmevelFace.BodyBold,10.5f,FontStyle.Bold); planText.ForeColor=RalmevelUi.Ink; planText.TextAlign=ContentAlignment.MiddleLeft; planText.AutoEllipsis=true; planText.Text=TikTokPlanSummary(new Dictionary<string,object>());
 rulesCount=new Label(); rulesCount.Dock=DockStyle.Fill; rulesCount.AutoSize=false; rulesCount.Font=RalmevelUi.FontOf(RalmevelFace.BodyRegular,9.5f); rulesCount.ForeColor=RalmevelUi.Muted; rulesCount.TextAlign=ContentAlignment.MiddleRight; rulesCount.AutoEllipsis=true;
 // The badge gets tier, active count, limit and blocked state from renderPage on each status
 // reply.
 planBadge=new PlanBadge(); planBadge.Size=new Size(268,30); planBadge.Margin=new Padding(0,1,0,1);
 var headerSummary=new TableLayoutPanel(); headerSummary.Dock=DockStyle.Fill; headerSummary.BackColor=RalmevelUi.Window; headerSummary.ColumnCount=2; headerSummary.RowCount=1; headerSummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60)); headerSummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40)); headerSummary.RowStyles.Add(new RowStyle(SizeType.Percent,100));
 headerSummary.Controls.Add(planText,0,0); headerSummary.Controls.Add(rulesCount,1,0);
 planBadge.Anchor=AnchorStyles.Right; headerSummary.Controls.Add(planBadge,2,0);
 header.Controls.Add(headerSummary,0,0);
 // The heading follows allGames, which renderPage flips from the plan's connectionBlocked flag.
 var rulesCard=new Card(allGames?"Your saved triggers":"Your triggers",false);
 // Rows have a fixed height because the Effect cell is drawn by hand; multi-select is on so toggle
 // and remove can act on several rules at once.
 rules=new DataGridView(); rules.Dock=DockStyle.Fill; rules.ReadOnly=true; rules.AllowUserToAddRows=false; rules.AllowUserToDeleteRows=false; rules.AllowUserToResizeRows=false; rules.RowHeadersVisible=false; rules.SelectionMode=DataGridViewSelectionMode.FullRowSelect; rules.MultiSelect=true; rules.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None; rules.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing; rules.ColumnHeadersHeight=TikTokRuleHeaderHeight; rules.RowTemplate.Height=TikTokRuleRowHeight; rules.GridColor=RalmevelUi.Rule; rules.BackgroundColor=RalmevelUi.Card; rules.DefaultCellStyle.BackColor=RalmevelUi.Card; rules.AlternatingRowsDefaultCellStyle.BackColor=RalmevelUi.Card; rules.ShowEditingIcon=false;
 // Selection colours match the card, so the grid's own highlight does not show; selected state is
 // drawn inside the Effect cell by PaintTikTrigger instead.
 rules.DefaultCellStyle.SelectionBackColor=RalmevelUi.Card; rules.DefaultCellStyle.SelectionForeColor=RalmevelUi.SelectText; rules.DefaultCellStyle.Padding=new Padding(0); rules.ColumnHeadersDefaultCellStyle.BackColor=RalmevelUi.Card; rules.ColumnHeadersDefaultCellStyle.ForeColor=RalmevelUi.Muted; rules.ColumnHeadersDefaultCellStyle.Font=RalmevelUi.FontOf(RalmevelFace.BodyBold,9f); rules.ColumnHeadersDefaultCellStyle.Padding=new Padding(8,0,8,0);
 // NullValue null makes rows without art show an empty cell rather than the image column's default
 // placeholder.
 rules.Columns.Add(new DataGridViewImageColumn(){Name="gift",HeaderText="",Width=TikTokRuleGiftWidth,DefaultCellStyle=new DataGridViewCellStyle(){Alignment=DataGridViewContentAlignment.MiddleCenter,NullValue=null},Resizable=DataGridViewTriState.False});
 rules.Columns.Add(new DataGridViewImageColumn(){Name="art",HeaderText="",Width=TikTokRuleArtWidth,DefaultCellStyle=new DataGridViewCellStyle(){Alignment=DataGridViewContentAlignment.MiddleCenter,NullValue=null},Resizable=DataGridViewTriState.False});
 rules.Columns.Add(new DataGridViewTextBoxColumn(){Name="Trigger",HeaderText="Trigger",Width=TikTokRuleTriggerWidth});
 rules.Columns.Add(new DataGridViewTextBoxColumn(){Name="Every",HeaderText="Every",Width=TikTokRuleEveryWidth});
 rules.Columns.Add(new DataGridViewTextBoxColumn(){Name="Effect",HeaderText="Effect",Width=TikTokRuleEffectWidth});
 var amount=new TikTokRuleIconColumn(); amount.Name="Amount"; amount.HeaderText="Amount"; amount.Width=TikTokRuleAmountWidth; rules.Columns.Add(amount);
 // Hidden column carries the rule's enabled value; the visible on/off state comes from the painted
 // Effect view.
 rules.Columns.Add(new DataGridViewCheckBoxColumn(){Name="Enabled",Visible=false});
 // Game and plan-note columns have no header, and NullValue "" shows an empty cell when the rule
 // gives no value.
 rules.Columns.Add(new DataGridViewTextBoxColumn(){Name="Game",HeaderText="",DefaultCellStyle=new DataGridViewCellStyle(){NullValue=""}});
 rules.Columns.Add(new DataGridViewTextBoxColumn(){Name="Plan note",HeaderText="",DefaultCellStyle=new DataGridViewCellStyle(){NullValue=""}});
 rules.Columns["Every"].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
 // Only Effect cells are painted here. The view is built lazily from the rule in row.Tag via
 // describe and cached on cell.Tag, so later paints and the pill hit test reuse it. Rows without a
 // rule get a plain card fill. The hover and pill-hover flags come from hoverRow and hoverPill,
 // and the focus ring is drawn only when the row is selected and the grid has focus.
 rules.CellPainting+=delegate(object s,DataGridViewCellPaintingEventArgs e){ if(e.RowIndex<0||e.ColumnIndex<0||rules.Columns[e.ColumnIndex].Name!="Effect") return; DataGridViewRow row=rules.Rows[e.RowIndex]; DataGridViewCell cell=row.Cells["Effect"]; var view=cell.Tag as TikTriggerView; if(view==null){ var rule=row.Tag as Dictionary<string,object>; if(rule!=null){ view=describe(rule); cell.Tag=view; } } if(view==null){ using(var brush=new SolidBrush(RalmevelUi.Card)) e.Graphics.FillRectangle(brush,e.CellBounds); e.Handled=true; return; } bool selected=(e.State&DataGridViewElementStates.Selected)!=0; PaintTikTrigger(e.Graphics,e.CellBounds,view,selected,hoverRow==e.RowIndex,selected&&rules.Focused,allGames,hoverPill==e.RowIndex); e.Handled=true; };
 // Draws the empty state only when the grid has no rows. lastRules is null until a status reply
 // has been rendered, so the text reads loading first and "No triggers yet" afterwards. For a 300
 // px high grid, top is max(8, 150-96) = 54: the 96 px image spans 54–150, the title sits at 158
 // and the hint at 186.
 rules.Paint+=delegate(object s,PaintEventArgs e){ if(rules.Rows.Count>0) return; Rectangle area=rules.ClientRectangle; int top=Math.Max(8,area.Height/2-96); RalmevelUi.DrawRalmevel(e.Graphics,lastRules==null?"waving":"napping",new Rectangle(area.Width/2-48,top,96,96)); RalmevelUi.Line(e.Graphics,lastRules==null?"Loading your triggers…":"No triggers yet",RalmevelUi.FontOf(RalmevelFace.DisplaySemi,16f),RalmevelUi.Cream,new Rectangle(0,top+104,area.Width,26),0f,false,true); RalmevelUi.Line(e.Graphics,"Pick a gift or an event on the left, then choose the effects it sends.",RalmevelUi.FontOf(RalmevelFace.BodyBold,13f),RalmevelUi.Muted,new Rectangle(12,top+132,Math.Max(10,area.Width-24),20),0f,false,true); };
 // Only the old and the new hover row are repainted; both indexes are range-checked because rows
 // may have been cleared since the old index was stored.
 rules.CellMouseEnter+=delegate(object s,DataGridViewCellEventArgs e){ if(e.RowIndex==hoverRow) return; int old=hoverRow; hoverRow=e.RowIndex; if(old>=0&&old<rules.Rows.Count) rules.InvalidateRow(old); if(hoverRow>=0&&hoverRow<rules.Rows.Count) rules.InvalidateRow(hoverRow); };
 // Hit test for the on/off pill: it uses the cached view to place the state bounds inside the
 // Effect cell and grows them by 6 px on each side. It returns false for rows out of range or rows
 // whose view has not been built yet.
 Func<int,Point,bool> onPill=delegate(int rowIndex,Point point){ if(rowIndex<0||rowIndex>=rules.Rows.Count) return false; var view=rules.Rows[rowIndex].Cells["Effect"].Tag as TikTriggerView; if(view==null) return false; Rectangle state=TikStateBounds(rules.GetCellDisplayRectangle(rules.Columns["Effect"].Index,rowIndex,false),view.Enabled); state.Inflate(6,6); return state.Contains(point); };
 // hoverPill holds the row whose pill is under the pointer, or -1; rows are repainted and the
 // cursor switched only when that value changes.
 rules.MouseMove+=delegate(object s,MouseEventArgs e){ DataGridView.HitTestInfo hit=rules.HitTest(e.X,e.Y); int pill=hit.RowIndex>=0&&onPill(hit.RowIndex,e.Location)?hit.RowIndex:-1; if(pill==hoverPill) return; int old=hoverPill; hoverPill=pill; if(old>=0&&old<rules.Rows.Count) rules.InvalidateRow(old); if(pill>=0) rules.InvalidateRow(pill); rules.Cursor=pill>=0?Cursors.Hand:Cursors.Default; };
 // Leaving the grid clears both hover states and repaints the affected rows, skipping indexes that
 // no longer exist.
 rules.MouseLeave+=delegate{ int oldPill=hoverPill; if(oldPill>=0){ hoverPill=-1; rules.Cursor=Cursors.Default; if(oldPill<rules.Rows.Count) rules.InvalidateRow(oldPill); } int old=hoverRow; if(old<0) return; hoverRow=-1; if(old<rules.Rows.Count) rules.InvalidateRow(old); };
 // The empty state is centred on the whole client area, so a resize while empty needs a full
 // repaint.
 rules.Resize+=delegate{ if(rules.Rows.Count==0) rules.Invalidate(); };
 rulesCard.Body.Controls.Add(rules);
 // The card is also stored in a field for use outside this method; giftControls is emptied because
 // buildTikTokCreateFields refills it.
 Card createCard=new Card("Create a trigger",false); this.createCard=createCard; giftControls.Clear();
 kind=new ComboBox(); kind.DropDownStyle=ComboBoxStyle.DropDownList;
 // The effect-slot cap is the plan's value clamped to 1..TikTokGiftEffectLimit: with a limit of 5,
 // a plan value of 3 gives "Up to 3 effects" and a value of 0 gives "1 effect on your plan". The
 // title comes from the catalog entry for draftGiftId, or "Gift #id" if it is missing. The summary
 // has three states: picking a gift, no list selection, or a selected gift. The button is resized
 // only when its text changes.
 updateBundle=delegate{ int maxEffectSlots=Math.Max(1,Math.Min(TikTokGiftEffectLimit,this.tikTokEffectsPerTrigger)); string amountLimit=maxEffectSlots>1?"Up to "+maxEffectSlots+" effects":"1 effect on your plan"; var gift=catalog.FirstOrDefault(delegate(Dictionary<string,object> g){ return Convert.ToString(g["id"])==draftGiftId; }); string title=gift==null?"Gift #"+draftGiftId:Convert.ToString(gift["name"]); bool hasGiftChoice=gifts.SelectedItem!=null; bundleSummary.Text=choosingGift?(String.IsNullOrEmpty(draftGiftId)?"Click a gift to use it":title+"\nfor this trigger"):!hasGiftChoice?"Click a gift, then\nUse this gift.":title+"\n"+amountLimit; giftPreview.Kind="gift"; giftPreview.Image=String.IsNullOrEmpty(draftGiftId)?null:this.GiftThumb(draftGiftId); string bundleText=(choosingGift||hasGiftChoice)?"Use this gift":"+ Add gift trigger"; if(bundleButton.Text!=bundleText){ bundleButton.Text=bundleText; bundleButton.Size=bundleButton.GetPreferredSize(Size.Empty); } bundleTip.SetToolTip(bundleSummary,maxEffectSlots>1?"Choose up to "+maxEffectSlots+" effects for this trigger.":"This trigger sends one effect on your plan. Ultimate allows up to "+TikTokGiftEffectLimit+"."); createCard.PerformLayout(); };
 // SelectedRows does not come back in row order, so the rules are sorted by row index; rows
 // without a rule tag are dropped.
 selectedRules=delegate{ return rules.SelectedRows.Cast<DataGridViewRow>().OrderBy(delegate(DataGridViewRow r){return r.Index;}).Select(delegate(DataGridViewRow r){return r.Tag as Dictionary<string,object>;}).Where(delegate(Dictionary<string,object> r){return r!=null;}).ToList(); };
 // The label reads "Turn on" only when something is selected and none of it is enabled, so a mixed
 // selection offers "Turn off". Every action button is disabled while busy, and edit needs exactly
 // one selected rule.
 updateDisable=delegate{ var selected=selectedRules(); bool any=selected.Count>0; bool enabledSelected=selected.Any(delegate(Dictionary<string,object> r){return TikFlag(r,"enabled");}); string label=any&&!enabledSelected?"Turn on":"Turn off"; if(disable.Text!=label){ disable.Text=label; disable.AccessibleName=label+" selected TikTok mapping"; } disable.Enabled=!busy&&any; editTrigger.Enabled=!busy&&selected.Count==1; remove.Enabled=!busy&&any; bundleButton.Enabled=!busy; };
 rules.SelectionChanged+=delegate{ updateDisable(); };
 // Decides what the create card shows. The editor is visible while open and no gift is being
 // picked. The gift picker is visible while picking, or when the gift kind is selected without an
 // editor. The kind combo is hidden while picking or while editing an existing rule. Visible and
 // Heading are written only when they differ.
 Action updateView=delegate{ bool editing=editor!=null&&!choosingGift; bool gift=!editing&&(choosingGift||selectedKind()=="gift"); foreach(Control c in giftControls) if(c.Visible!=gift) c.Visible=gift; if(note.Visible!=gift) note.Visible=gift; if(editor!=null&&editor.View.Visible!=editing) editor.View.Visible=editing; bool showType=!choosingGift&&(editor==null||editor.IsNew); if(kind.Visible!=showType) kind.Visible=showType; if(backToEditor.Visible!=choosingGift) backToEditor.Visible=choosingGift; string heading=choosingGift?"Choose a gift":editor!=null&&!editor.IsNew?"Edit trigger":"Create a trigger"; if(createCard.Heading!=heading) createCard.Heading=heading; createCard.PerformLayout(); createCard.Invalidate(); };
 // Returns null when the kind is allowed, otherwise a note naming the tier: "likes" needs Pro or
 // Ultimate, every other locked kind needs Ultimate. Before the plan is known it always returns
 // the waiting note, gifts included.
 Func<string,string> lockNote=delegate(string triggerKind){ if(planKnown){ return allowedKinds.Contains(triggerKind)?null:TikTokTriggerName(triggerKind)+" requires "+(triggerKind=="likes"?"Pro or Ultimate":"Ultimate")+". You can save it disabled."; } return "Waiting for your plan. You can prepare a disabled trigger; connect to verify access."; };
 // The gift list and search box are enabled only for the gift kind or while picking. The note
 // shows the lock message if there is one, otherwise the slot explanation for the current cap. The
 // editor's note is refreshed unless it is mid-save, and then the bundle and the visibility are
 // recomputed.
 Action updateKind=delegate{ string selected=selectedKind(); bool isGift=selected=="gift"; gifts.Enabled=search.Enabled=isGift||choosingGift; int maxEffectSlots=Math.Max(1,Math.Min(TikTokGiftEffectLimit,this.tikTokEffectsPerTrigger)); string effectsSummary=isGift?(maxEffectSlots>1?"Click a gift and press Use this gift, then choose up to "+maxEffectSlots+" effects. Each trigger uses one slot; switch one off to free its slot.":"Click a gift and press Use this gift, then choose its effect. Each trigger uses one slot; switch one off to free it. Ultimate allows up to "+TikTokGiftEffectLimit+" effects per trigger."):"Each trigger uses one slot; switch one off to free its slot."; note.ForeColor=RalmevelUi.Muted; note.Text=lockNote(selected)??effectsSummary; if(editor!=null&&!editor.Saving()) editor.ShowNote(lockNote(editor.Kind)); updateBundle(); updateView(); };
 // Rebuilds the gift list from the catalog, keeping entries whose "name id" text contains the
 // search case-insensitively, sorted by diamonds and then by name; a search of "12" matches id 12
 // as well as names containing 12. loadingGiftSelection is raised so the selection handler ignores
 // the clear-and-refill, and its previous value is restored in finally so a nested call keeps the
 // outer flag.
 Action filter=delegate{ bool wasLoading=loadingGiftSelection; loadingGiftSelection=true; gifts.BeginUpdate(); try{ gifts.Items.Clear(); foreach(var gift in catalog.Where(delegate(Dictionary<string,object> x){return (Convert.ToString(x["name"])+" "+Convert.ToString(x["id"])).IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0;}).OrderBy(delegate(Dictionary<string,object> x){return Convert.ToInt32(x["diamonds"]);}).ThenBy(delegate(Dictionary<string,object> x){return Convert.ToString(x["name"]);})) gifts.Items.Add(new TikChoice{Id=Convert.ToString(gift["id"]),Name=Convert.ToString(gift["name"])+" · "+TikCoins(gift)+" · #"+gift["id"]});
  // The draft gift is reselected after the refill, so filtering does not lose the user's pick
  // while it still matches.
  foreach(TikChoice item in gifts.Items){ if(item.Id==draftGiftId){ gifts.SelectedItem=item; break; } } } finally{ gifts.EndUpdate(); loadingGiftSelection=wasLoading; } };
 // A real user selection becomes the draft gift; changes made during filter are skipped so
 // clearing the list does not wipe draftGiftId.
 gifts.SelectedIndexChanged+=delegate{ if(loadingGiftSelection) return; TikChoice selected=gifts.SelectedItem as TikChoice; if(selected==null) return; draftGiftId=selected.Id; updateBundle(); };
 search.TextChanged+=delegate{ filter(); updateBundle(); };
 // Applies a status reply: the plan section first, then the rules, which are skipped when
 // unchanged.
 Action<Dictionary<string,object>> renderPage=delegate(Dictionary<string,object> data){
  // The limit prefers triggerLimit over giftMappingLimit, and a value that cannot convert leaves
  // the badge limit null. If the clamped effects-per-trigger changes, lastRules is nulled so the
  // rules below are rebuilt for the new cap. If the allowed kinds change, kind entries are
  // relabelled: a locked "likes" gets " · Pro", other locked kinds " · Ultimate".
  if(data.ContainsKey("plan")){ var plan=(Dictionary<string,object>)data["plan"]; bool restricted=TikFlag(plan,"connectionBlocked"); if(allGames!=restricted){ allGames=restricted; rulesCard.Heading=allGames?"Your saved triggers":"Your triggers"; rulesCard.PerformLayout(); } string summary=TikTokPlanSummary(plan); if(planText.Text!=summary) planText.Text=summary; object limit=plan.ContainsKey("triggerLimit")?PlanValue(plan,"triggerLimit"):PlanValue(plan,"giftMappingLimit"); int? intLimit=null; if(limit!=null){ try{intLimit=Convert.ToInt32(limit);}catch(InvalidCastException){}catch(OverflowException){}catch(FormatException){} } planBadge.Set(Convert.ToString(PlanValue(plan,"tier")),plan.ContainsKey("activeTriggers")?PlanNumber(plan,"activeTriggers"):PlanNumber(plan,"activeGiftMappings"),intLimit,TikFlag(plan,"connectionBlocked"),true); int serverEffectLimit=TikTokGiftEffectLimit; object effectLimit=PlanValue(plan,"effectsPerTrigger"); if(effectLimit!=null){ try{serverEffectLimit=Math.Max(1,Math.Min(TikTokGiftEffectLimit,Convert.ToInt32(effectLimit)));}catch(InvalidCastException){}catch(OverflowException){}catch(FormatException){} } if(serverEffectLimit!=this.tikTokEffectsPerTrigger){ this.tikTokEffectsPerTrigger=serverEffectLimit; lastRules=null; updateKind(); updateBundle(); } var names=TikTokAllowedKinds(plan); bool knownPlan=names.Count>0; bool accessChanged=planKnown!=knownPlan||!allowedKinds.SetEquals(names); allowedKinds=names;planKnown=knownPlan; if(accessChanged){ foreach(TikChoice existing in kind.Items) existing.Name=TikTokTriggerName(existing.Id)+(planKnown&&!allowedKinds.Contains(existing.Id)?" · "+(existing.Id=="likes"?"Pro":"Ultimate"):""); kind.Refresh(); updateKind(); } } this.ApplyTikTokStatus(data);
  // The cache key joins allGames and the serialized rules, so an identical reply only refreshes
  // the buttons. Only rules whose gameId equals the one hard-coded id are kept.
  string key=allGames+new JavaScriptSerializer().Serialize(data["rules"]); if(key==lastRules){ updateDisable(); return; } lastRules=key; var fresh=((System.Collections.IEnumerable)data["rules"]).Cast<Dictionary<string,object>>().Where(delegate(Dictionary<string,object> r){return Convert.ToString(r["gameId"])=="twilight_princess_dusklight";}).ToList();
  Func<DataGridViewRow,string> idOf=delegate(DataGridViewRow row){ var rule=row.Tag as Dictionary<string,object>; return rule==null?null:Convert.ToString(rule["id"]); };
  // Redraw in place while the trigger list is the same.
  bool samePage=fresh.Count==rules.Rows.Count; for(int i=0;samePage&&i<fresh.Count;i++) samePage=idOf(rules.Rows[i])==Convert.ToString(fresh[i]["id"]);
  // Writes one rule into a row. Amount shows "Per effect" when the view has more than one effect,
  // otherwise the amount, or "N/A" when it is null. The view is cached on the Effect cell for
  // painting and hit tests. The gift image is set only for gift triggers, and comment triggers add
  // their comment text to the gift tooltip.
  Action<DataGridViewRow,Dictionary<string,object>> fillRow=delegate(DataGridViewRow row,Dictionary<string,object> r){ TikTriggerView view=describe(r); bool all=view.Effects.Count>1; row.Tag=r; row.Cells["Trigger"].Value=view.EventName; row.Cells["Every"].Value=r["threshold"]; row.Cells["Amount"].Value=all?"Per effect":(object)(r["amount"]??"N/A"); row.Cells["Enabled"].Value=r["enabled"]; row.Cells["Plan note"].Value=r.ContainsKey("planDisabledReason")?r["planDisabledReason"]:""; row.Cells["Game"].Value=r["gameId"]; DataGridViewCell effect=row.Cells["Effect"]; effect.Tag=view; effect.Value=view.Accessible; effect.ToolTipText=view.Tooltip; row.Cells["Amount"].ToolTipText=view.Details; row.Cells["art"].Value=EffectArt.Get(Convert.ToString(r["effectName"]),Convert.ToString(r["effectId"]),"",36); row.Cells["gift"].Value=view.Kind=="gift"?view.Art:null; row.Cells["gift"].ToolTipText=view.EventName+(view.Kind=="comment"&&r.ContainsKey("commentText")?": "+Convert.ToString(r["commentText"]):""); };
  // With the same ids in the same order, cells are refilled in place, so selection, current cell
  // and scroll position are untouched.
  if(samePage){ for(int i=0;i<fresh.Count;i++) fillRow(rules.Rows[i],fresh[i]); }
  else{ var keepSelection=new HashSet<string>(rules.SelectedRows.Cast<DataGridViewRow>().Select(idOf).Where(delegate(string x){return x!=null;})); string currentId=rules.CurrentRow==null?null:idOf(rules.CurrentRow); int firstVisible=rules.Rows.Count>0?Math.Max(0,rules.FirstDisplayedScrollingRowIndex):0; rules.Rows.Clear(); foreach(Dictionary<string,object> r in fresh){ DataGridViewRow row=rules.Rows[rules.Rows.Add()]; fillRow(row,r); }
   // After a rebuild, the current cell is restored by id before ClearSelection, because setting
   // CurrentCell selects its row under full-row select; only the remembered ids are then
   // reselected. The scroll index is clamped to the last row, and its exception is swallowed so a
   // failed scroll restore does not abort the render.
   DataGridViewRow curr=rules.Rows.Cast<DataGridViewRow>().FirstOrDefault(delegate(DataGridViewRow x){return currentId!=null&&idOf(x)==currentId;}); if(curr!=null) rules.CurrentCell=curr.Cells["Effect"]; rules.ClearSelection(); foreach(DataGridViewRow row in rules.Rows) if(keepSelection.Contains(idOf(row))) row.Selected=true; if(rules.Rows.Count>0) try{rules.FirstDisplayedScrollingRowIndex=Math.Min(firstVisible,rules.Rows.Count-1);}catch(InvalidOperationException){} }
  // Counts the rendered rules and how many are off, and collects the gift ids already used by gift
  // triggers of this game (OtherGame views excluded) for the gift list to mark.
  var used=new HashSet<string>(StringComparer.Ordinal); int rowCount=0; int off=0; foreach(DataGridViewRow row in rules.Rows){ var cellView=row.Cells["Effect"].Tag as TikTriggerView; var rule=row.Tag as Dictionary<string,object>; if(cellView!=null&&rule!=null){ if(cellView.Kind=="gift"&&!cellView.OtherGame) used.Add(Convert.ToString(rule["giftId"])); rowCount++; if(!cellView.Enabled) off++; } }
  gifts.SetUsed(used);
  // Empty when there are no rows; for 5 rows with 2 disabled it is TikPlural's text for 5 followed
  // by " · 2 off".
  string countText=rowCount==0?"":TikPlural(rowCount,"trigger","triggers")+(off>0?" · "+off+" off":""); if(rulesCount.Text!=countText) rulesCount.Text=countText;
  rules.Invalidate(); updateDisable(); };
 // One place for every request this tab makes. Every response is committed only if its
 // account context is still the page's context, so a reply that
 // lost the race gets dropped instead of painted over the wrong streamer.
 Action<string,Dictionary<string,object>,Action<Dictionary<string,object>>> submit=delegate(string command,Dictionary<string,object> data,Action<Dictionary<string,object>> done){
  // Status reads are dropped while any action is busy or another read is pending, and actions are
  // dropped while busy; a dropped request never calls done.
  bool statusRead=command=="status"; if(busy||(statusRead&&statusPending)) return;
  // A poll of page state, never a viewer action. It may repaint, but it must not gate.
  int generation; string requestContext;
  // A read sets only statusPending, so the buttons stay usable while it runs.
  if(statusRead){ statusPending=true; }
  else{ busy=true; generation=statusGeneration=statusGeneration+1; updateDisable(); }
  // The generation and the account context are captured after any action bump, so a read issued
  // before a later action is dropped when the action bumps again.
  generation=statusGeneration; requestContext=this.CurrentPageAccountContext();
  // Exceptions are kept as a message, and BeginInvoke moves completion to the UI thread. Flags are
  // cleared before done runs, so done may submit again. done runs only without error, with an
  // unchanged account context, and, for reads, with no newer generation; updateDisable runs in
  // every case.
  ThreadPool.QueueUserWorkItem(delegate{ Dictionary<string,object> result=null; string error=null; try{ result=this.webViewer.TikTokCommand(command,data??new Dictionary<string,object>()); }catch(Exception ex){ error=ex.Message; } BeginInvoke(new Action(delegate{ if(statusRead) statusPending=false; else busy=false; if(error==null&&this.CurrentPageAccountContext()==requestContext&&(!statusRead||generation==statusGeneration)) done(result); updateDisable(); })); });
 };
 // Writes a status line in the selection text colour.
 Action<string> paintStatus=delegate(string text){ status.ForeColor=RalmevelUi.SelectText; status.Text=text; };
 // Refills the shared catalog from the reply's "gifts" list.
 Action<Dictionary<string,object>> renderGifts=delegate(Dictionary<string,object> data){ catalog.Clear(); // NOT a new list: the trigger editor holds this very instance, so a rebind would leave the trigger editor searching a snapshot from when it opened.
  // The gift list is refiltered and the bundle summary refreshed against the new catalog.
  foreach(Dictionary<string,object> gift in (System.Collections.IEnumerable)data["gifts"]) catalog.Add(gift); filter(); updateBundle();
  gifts.LoadImages(catalog.Select(delegate(Dictionary<string,object> g){ return Convert.ToString(g["id"]); }));
  // lastRules is nulled so the next status reply rebuilds rows even if the rules are unchanged.
  // Each tagged row is described again so its name, art and tooltip are rebuilt with the new
  // catalog.
  lastRules=null; foreach(DataGridViewRow row in rules.Rows){ var r=row.Tag as Dictionary<string,object>; if(r!=null){ var view=describe(r); var art=row.Cells["Effect"]; art.Tag=view; art.Value=view.Accessible; art.ToolTipText=view.Tooltip; row.Cells["Trigger"].Value=view.EventName; row.Cells["gift"].Value=view.Kind=="gift"?view.Art:null; } } rules.Invalidate(); giftInfo.Text=TikPlural(catalog.Count,"gift","gifts")+" · search by name or ID · click a gift, then Use this gift"; };
 // Detaches and disposes the editor panel and leaves gift-picking mode; a second call does
 // nothing.
 Action closeEditor=delegate{ if(editor==null) return; Panel discarded=editor.View; editor=null; choosingGift=false; createCard.Controls.Remove(discarded); discarded.Dispose(); updateBundle(); updateView(); };
 // True without asking when there is no editor or nothing changed; the prompt defaults to No.
 Func<bool> confirmDiscard=delegate{ return editor==null||!editor.Dirty()||MessageBox.Show(this,"Discard the changes to this trigger?","TikTok trigger",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes; };
 // Sends one rule through the "save" command on a pool thread.
 Action<Dictionary<string,object>,Action<Dictionary<string,object>,string>> saveTrigger=delegate(Dictionary<string,object> rule,Action<Dictionary<string,object>,string> complete){
  // Invalidate the result the moment the save is issued; the read that carries the
  // answer may have started before this save committed.
  statusGeneration++;
  // complete runs on the pool thread with either the response or the exception message, so a
  // caller that touches controls must marshal back itself.
  ThreadPool.QueueUserWorkItem(delegate{
   Dictionary<string,object> response=null; string error=null;
   try{ response=this.webViewer.TikTokCommand("save",new Dictionary<string,object>{{"rule",rule}}); }
   catch(Exception ex){ error=ex.Message; }
   complete(response,error);
  });
 };
 // Declared first so the editor's close callback in openEditor can refer to it before it is
 // assigned.
 Action<string> openNew=null;
 Action<Dictionary<string,object>> openEditor=delegate(Dictionary<string,object> draft){
  // An open editor blocks a new one while saving or when the user keeps their changes; otherwise
  // it is closed first.
  if(editor!=null){ if(editor.Saving()||!confirmDiscard()) return; closeEditor(); }
  // The editor receives the catalog instance itself, the plan-access check and two callbacks.
  // Closing reopens a fresh editor for the selected kind unless that kind is gift. Asking for a
  // gift enters picking mode seeded with the editor's current gift.
  editor=this.BuildTikTokTriggerEditor(draft,catalog,definitions,delegate(string triggerKind){ return planKnown&&allowedKinds.Contains(triggerKind); },submitSave,savePreview,delegate{ closeEditor(); if(selectedKind()!="gift") openNew(selectedKind()); },delegate{ choosingGift=true; draftGiftId=editor.GiftId(); filter(); updateBundle(); updateKind(); gifts.Focus(); });
  createCard.Controls.Add(editor.View); editor.View.BringToFront(); editor.ShowNote(lockNote(editor.Kind)); updateView(); editor.FocusFirst(); };
 // A new draft has no id, threshold 1, is enabled and has no effects; only gift drafts take
 // draftGiftId.
 openNew=delegate(string triggerKind){ openEditor(new Dictionary<string,object>{{"id",null},{"kind",triggerKind},{"gameId",game},{"giftId",triggerKind=="gift"?draftGiftId:""},{"threshold",1},{"triggerName",""},{"commentText",""},{"enabled",true},{"effects",new object[0]}}); };
 // While picking for an open editor, the gift is handed to that editor and focus returns to it;
 // otherwise a new gift trigger is opened.
 Action useGift=delegate{ TikChoice selected=gifts.SelectedItem as TikChoice; if(selected==null) return; draftGiftId=selected.Id; if(choosingGift&&editor!=null){ editor.SetGift(selected.Id); choosingGift=false; updateBundle(); updateKind(); editor.FocusFirst(); return; } openNew("gift"); };
 // With no list selection and no picking in progress, the button opens a gift trigger with an
 // empty gift.
 bundleButton.Click+=delegate{ if(gifts.SelectedItem!=null) useGift(); else if(!choosingGift) openNew("gift"); };
 // A left click selects the clicked item directly and refreshes the summary; clicks below the last
 // item are ignored.
 gifts.MouseDown+=delegate(object s,MouseEventArgs e){ if(e.Button!=MouseButtons.Left) return; int index=gifts.IndexFromPoint(e.Location); if(index<0) return; gifts.SelectedIndex=index; updateBundle(); };
 // Enter uses the selected gift; SuppressKeyPress stops the key from also reaching the list.
 gifts.KeyDown+=delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Return&&gifts.SelectedItem!=null){ useGift(); e.Handled=e.SuppressKeyPress=true; } };
 // Patches rows in place from the states a bulk toggle returns, keyed by id.
 Action<List<Dictionary<string,object>>> applyBulk=delegate(List<Dictionary<string,object>> states){
  // Each returned state is turned into a row-tag dictionary by TikTokTriggerView; a repeated id
  // keeps the last one.
  var replacements=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal); foreach(var state in states){ replacements[Convert.ToString(state["id"])]=this.TikTokTriggerView(state,definitions); }
  var selectedIds=new HashSet<string>(rules.SelectedRows.Cast<DataGridViewRow>().Select(delegate(DataGridViewRow row){ var saved=row.Tag as Dictionary<string,object>; return saved==null?null:Convert.ToString(saved["id"]); }).Where(delegate(string id){ return id!=null; }),StringComparer.Ordinal);
  // ClearSelection runs first, then each row is patched if its id was returned and reselected if
  // it was selected before.
  rules.ClearSelection(); foreach(DataGridViewRow row in rules.Rows){ var saved=row.Tag as Dictionary<string,object>; if(saved!=null&&replacements.ContainsKey(Convert.ToString(saved["id"]))){ var patched=replacements[Convert.ToString(saved["id"])]; row.Tag=patched; TikTriggerView patchedView=describe(patched); DataGridViewCell patchedEffect=row.Cells["Effect"]; patchedEffect.Tag=patchedView; patchedEffect.Value=patchedView.Accessible; patchedEffect.ToolTipText=patchedView.Tooltip; row.Cells["Enabled"].Value=patched["enabled"]; } if(saved!=null&&selectedIds.Contains(Convert.ToString(saved["id"]))) row.Selected=true; }
  // Recounts totals and off rows in the same way renderPage does.
  int patchedCount=0; int patchedOff=0; foreach(DataGridViewRow row in rules.Rows){ var cellView=row.Cells["Effect"].Tag as TikTriggerView; if(cellView!=null&&row.Tag is Dictionary<string,object>){ patchedCount++; if(!cellView.Enabled) patchedOff++; } } string patchedText=patchedCount==0?"":TikPlural(patchedCount,"trigger","triggers")+(patchedOff>0?" · "+patchedOff+" off":""); if(rulesCount.Text!=patchedText) rulesCount.Text=patchedText;
  updateDisable(); rules.Invalidate(); };
 // If no selected rule is enabled, all are turned on; otherwise only the enabled ones are turned
 // off. With 3 selected and 1 enabled, enable is false and only that one is sent. Ids go out as
 // Int64.
 disable.Click+=delegate{ List<Dictionary<string,object>> rows=selectedRules(); if(rows.Count==0) return; bool enable=!rows.Any(delegate(Dictionary<string,object> r){return TikFlag(r,"enabled");}); List<Dictionary<string,object>> targets=rows.Where(delegate(Dictionary<string,object> r){ bool current=TikFlag(r,"enabled"); return enable?!current:current; }).ToList(); if(targets.Count==0) return; submit("setAll",new Dictionary<string,object>{{"ids",targets.Select(delegate(Dictionary<string,object> r){return Convert.ToInt64(r["id"]);}).ToArray()},{"enabled",enable}},delegate(Dictionary<string,object> response){ // A response arriving after a page transition must not reach a form whose selection it no longer models.
   // The reply is dropped when the account context moved or the selection size changed since the
   // click.
   if(this.CurrentPageAccountContext()!=this.SubmittedAccountContext()||rules.SelectedRows.Count!=rows.Count) return;
   var ids=((System.Collections.IEnumerable)response["ids"]).Cast<object>().Select(delegate(object id){ return Convert.ToString(id); }).ToArray();
   // Patching in place is used only when the reply lists exactly as many ids as were sent and each
   // id is on a rendered row; otherwise a full status reload runs.
   bool everyRowRendered=ids.Length==targets.Count&&ids.All(delegate(string id){ return rules.Rows.Cast<DataGridViewRow>().Any(delegate(DataGridViewRow row){ return row.Tag is Dictionary<string,object>&&Convert.ToString(((Dictionary<string,object>)row.Tag)["id"])==id; }); });
   if(everyRowRendered) applyBulk((List<Dictionary<string,object>>)response["rules"]); else{ lastRules=null; updateTikTokView("status"); } });
 };
 // Asks with a count-specific prompt that defaults to No, then sends every selected id.
 remove.Click+=delegate{ List<Dictionary<string,object>> rows=selectedRules(); if(rows.Count==0||MessageBox.Show(this,rows.Count==1?"Remove this trigger and its effects?":"Remove "+rows.Count+" triggers and their effects?","TikTok triggers",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return; submit("removeMany",new Dictionary<string,object>{{"ids",rows.Select(delegate(Dictionary<string,object> r){return Convert.ToInt64(r["id"]);}).ToArray()}},delegate(Dictionary<string,object> response){ // Removal changes the visible list's shape: rebuild rather than patch in place.
   // The forced rebuild applies only in the unchanged account context; a status reload is
   // requested either way.
   if(this.CurrentPageAccountContext()==this.SubmittedAccountContext()) lastRules=null; updateTikTokView("status"); });
 };
 // Opens the editor only for a single selected rule.
 editTrigger.Click+=delegate{ List<Dictionary<string,object>> rows=selectedRules(); if(rows.Count==1) openEditor(rows[0]); };
 // Double-click and Enter go through the edit button, and Space through the on/off button, so
 // their enabled checks apply.
 rules.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e){ if(e.RowIndex>=0) editTrigger.PerformClick(); }; rules.KeyDown+=delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Return&&rules.SelectedRows.Count==1){ editTrigger.PerformClick(); e.Handled=e.SuppressKeyPress=true; } else if(e.KeyCode==Keys.Space&&rules.SelectedRows.Count>0){ disable.PerformClick(); e.Handled=e.SuppressKeyPress=true; } };
 System.Action<string> requestTikTok=delegate(string command){ submit(command,new Dictionary<string,object>(),renderPage); };
 // Other code reloads this tab through this handle; each reply is rendered by renderPage.
 updateTikTokView=requestTikTok;
 // Starts a status read, and also fetches gifts unless the gift list reports that it is already
 // requesting its catalog.
 Func<bool> load=delegate{ submit("status",new Dictionary<string,object>(),renderPage); if(!gifts.RequestCatalog()) submit("gifts",new Dictionary<string,object>(),renderGifts);return true; };
 // Runs any command through submit and always reports that it started.
 Func<string,Dictionary<string,object>,Action<Dictionary<string,object>>,bool> runAction=delegate(string command,Dictionary<string,object> data,Action<Dictionary<string,object>> done){ submit(command,data,done);return true; };
 Func<bool> none=delegate{return false;};
 // Both branches show the same note; only forgetCatalog clears the list as well.
 if(forgetCatalog) gifts.Clear("The saved TikTok triggers this tab would fire: one per gift (the number of diamonds it costs to send) and one per event, each with the effects it fires. Disable them here to fire nothing at all."); else gifts.SetNote("The saved TikTok triggers this tab would fire: one per gift (the number of diamonds it costs to send) and one per event, each with the effects it fires. Disable them here to fire nothing at all.");
 // The create fields are added to the create card, and giftControls is filled with the controls
 // updateView shows only for gifts.
 buildTikTokCreateFields(delegate{ return selectedKind()=="gift"; }, delegate(string triggerKind){ return planKnown&&allowedKinds.Contains(triggerKind); },kind,bundleSummary,note,giftButton,delegate(Control control){createCard.Controls.Add(control);},giftControls);
 // Reports true only for commands starting with "gifts." whose callback method name does not
 // contain "renderGiftsFrom".
 executeAction=delegate(string command,Dictionary<string,object> data,Action<Dictionary<string,object>> done){ bool started=runAction(command,data,done); return started&&command.StartsWith("gifts.",StringComparison.Ordinal)&&!done.Method.Name.Contains("renderGiftsFrom"); };
 // Places the rules card at column 2, row 0 of the page; the returned reset action is used by
 // renderGiftsFromCatalog.
 Action tableReset=buildTikTokTable(page,2,0,planBadge,rulesCard,load,none,runAction,none);
 // Resets the table, renders the gifts, and refilters a second time when a resetId is given.
 renderGiftsFromCatalog=delegate(Dictionary<string,object> data,string resetId){ tableReset(); renderGifts(data); if(resetId!=null) filter(); updateBundle(); };
 Action createTable=buildTikTokTable(page,0,1,createCard,new Card("TikTok on/off",false),load,none,runAction,none); function=delegate{ createTable(); };
 // The footer's status line takes all spare width, and the on/off button sits in an autosized
 // right column.
 page.Controls.Add(header,0,0); page.Controls.Add(rulesCard,0,1); page.Controls.Add(createCard,1,1); var footer=new TableLayoutPanel(); footer.Dock=DockStyle.Fill; footer.BackColor=RalmevelUi.Window; footer.ColumnCount=2; footer.RowCount=1; footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); footer.Controls.Add(status,0,0); footer.Controls.Add(disable,1,0); page.Controls.Add(footer,0,2);
 // The four initial passes set visibility, notes and button states before any reply arrives;
 // planText and status join the sibling labels.
 currentPage=page; updateSceneActions=delegate{ // Bulk commands, edit, and remove address rows that still exist; the disable
   // label must follow the selection.
   if(!busy) updateDisable(); }; updateView(); updateKind(); updateBundle(); updateDisable(); siblingLabels.AddRange(new[]{planText,status});
 // Colours each sibling label by whether the resource named in its Tag is used by any rendered
 // rule.
 renderSiblingLabels=delegate{ List<Dictionary<string,object>> rows=((System.Collections.IEnumerable)rules.Rows).Cast<DataGridViewRow>().Select(delegate(DataGridViewRow row){return row.Tag as Dictionary<string,object>;}).Where(delegate(Dictionary<string,object> row){return row!=null;}).ToList();
  // Text and voice use depend on the rule's effectKind; music and sound effects depend on any
  // "sound" effect in the rule's effects list with a matching soundCategory.
  bool hasText=rows.Any(delegate(Dictionary<string,object> row){return Convert.ToString(row["effectKind"])=="text";}); bool hasVoice=rows.Any(delegate(Dictionary<string,object> row){return Convert.ToString(row["effectKind"])=="tts";}); Func<string,string> soundUse=delegate(string category){return rows.Any(delegate(Dictionary<string,object> row){ var effects=(System.Collections.IEnumerable)row["effects"]; return effects.Cast<Dictionary<string,object>>().Any(delegate(Dictionary<string,object> effect){return Convert.ToString(effect["effectKind"])=="sound"&&Convert.ToString(effect["soundCategory"])==category;}); })?"used":"unused";}; bool hasMusic=soundUse("music")=="used"; bool hasSound=soundUse("effect")=="used";
  // Image, overlay and drop labels follow state outside the grid. A label whose Tag is null or
  // empty turns Ink only when the rules' itemSpawn item or enemy counts sum above zero: two rows
  // with item 2 and enemy 0 give a total of 2. Any other Tag stays Muted.
  foreach(Label label in siblingLabels){ string resource=Convert.ToString(label.Tag); if(resource=="text") label.ForeColor=hasText?RalmevelUi.Ink:RalmevelUi.Muted; else if(resource=="voice") label.ForeColor=hasVoice?RalmevelUi.Ink:RalmevelUi.Muted; else if(resource=="music"||resource=="effect") label.ForeColor=(resource=="music"?hasMusic:hasSound)?RalmevelUi.Ink:RalmevelUi.Muted; else if(resource=="image") label.ForeColor=(Boolean)this.pictureMenu.Tag?RalmevelUi.Ink:RalmevelUi.Muted; else if(resource=="overlay") label.ForeColor=overlayVisible?RalmevelUi.Ink:RalmevelUi.Muted; else if(resource=="drop") label.ForeColor=this.drop.Active&&String.IsNullOrEmpty(this.drop.Session.Error)?RalmevelUi.Ink:RalmevelUi.Muted; else { int totalItems=rows.Sum(delegate(Dictionary<string,object> row){var meta=row["itemSpawn"] as Dictionary<string,object>;return meta==null?0:Convert.ToInt32(meta["item"]);}); int totalEnemies=rows.Sum(delegate(Dictionary<string,object> row){var meta=row["itemSpawn"] as Dictionary<string,object>;return meta==null?0:Convert.ToInt32(meta["enemy"]);}); label.ForeColor=String.IsNullOrEmpty(resource)&&(totalItems>0||totalEnemies>0)?RalmevelUi.Ink:RalmevelUi.Muted; } } };
 }
}
}
