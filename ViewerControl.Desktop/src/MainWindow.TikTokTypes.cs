/*
 * Nested types that back MainWindow's TikTok trigger setup: a searchable effect combo box grouped
 * by category, per-game history records, gift effect values that turn into a dictionary payload,
 * and the fields of a popup effect list. TikEffectPicker keeps every choice in All and rebuilds
 * its Items from Query and Category in Fill. Keystrokes change the query through SetSearch, and
 * picking a group row switches Category and refills. The switching flag is set while the picker
 * changes its own Items or selection, so OnSelectedIndexChanged does not read those changes as the
 * user opening a group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop
{
  internal sealed partial class MainWindow : Form
  {
    private static readonly string[] TikTokTriggerKinds = { "gift", "likes", "follow", "share", "join", "comment" };
    private static readonly Color TikRowFill = Color.FromArgb(27, 32, 43);
    private static readonly Color TikRowHover = Color.FromArgb(32, 38, 51);
    private static readonly Color TikRowSelected = Color.FromArgb(19, 41, 29);
    private static readonly Color TikAmountLine = Color.FromArgb(92, 74, 31);

    private sealed class GameHistory
    {
      public string Command = "";
      public string Response = "";
      public string State = "No effect requested for this game.";
      public Color Color = Theme.Ink2;
      public List<ListViewItem> Events = new List<ListViewItem>();
    }

    private sealed class TikChoice
    {
      public string Id;
      public string Name;
      public string Category;
      public override string ToString() { return Name; }
    }

    private sealed class TikChoiceGroup
    {
      public string Category;
      public int Count;
      public bool Back;
      public string FirstId;
      public string FirstName;
      public readonly HashSet<string> Ids = new HashSet<string>();
      public override string ToString() { return Back ? "All categories" : Category; }
    }

    private sealed class TikEffectPicker : FlatCombo
    {
      public readonly List<TikChoice> All = new List<TikChoice>();
      public string Category;
      private bool switching;
      private string typed = "";

      public string Query { get; private set; }
      public string Typed { get { return typed; } }
      /// <summary>
      /// True only when All holds at least two distinct categories, so a single category or an
      /// empty list is always shown as a flat list.
      /// </summary>
      public bool Grouped { get { return All.Select(c => c.Category).Distinct().Count() > 1; } }

      /// <summary>
      /// Fill works in three modes. A non-empty query shows flat matches from every category.
      /// Grouped with no category shows one group row per category. Otherwise it shows the current
      /// category's choices, with a back row when grouped.
      /// </summary>
      public void Fill()
      {
        BeginUpdate();
        Items.Clear();
        if (!string.IsNullOrEmpty(Query))
        {
          // Every word must appear somewhere in the name, in any order and case: "big fire"
          // matches "Fire Big Show".
          var words = Query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
          foreach (var choice in All.Where(c => words.All(word => c.Name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)))
            Items.Add(choice);
        }
        else if (Grouped && Category == null)
        {
          foreach (var group in All.GroupBy(c => c.Category).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
          {
            // Each group row keeps its category's size, the first choice's id and name, and the
            // full set of ids.
            var entry = new TikChoiceGroup { Category = group.Key, Count = group.Count(), FirstId = group.First().Id, FirstName = group.First().Name };
            foreach (var choice in group) entry.Ids.Add(choice.Id);
            Items.Add(entry);
          }
        }
        else
        {
          if (Grouped) Items.Add(new TikChoiceGroup { Back = true });
          // When not grouped the filter passes every choice, so Category has no effect.
          foreach (var choice in All.Where(c => !Grouped || c.Category == Category))
            Items.Add(choice);
        }
        EndUpdate();
      }

      public bool SetSearch(string text)
      {
        typed = text ?? "";
        // Splitting on null breaks at any whitespace, so "  big   fire " becomes "big fire" and
        // spacing changes alone never trigger a refill.
        var query = string.Join(" ", typed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        // An unchanged query (ignoring case) only repaints for the new typed text and reports
        // false.
        if (string.Equals(Query ?? "", query, StringComparison.OrdinalIgnoreCase))
        {
          Invalidate();
          return false;
        }
        Query = query;
        switching = true;
        var wasDropped = DroppedDown;
        var hadSelection = SelectedIndex >= 0;
        try
        {
          // The dropdown is closed around the refill and reopened only if anything still matches.
          if (wasDropped) DroppedDown = false;
          Fill();
          SelectedIndex = -1;
          // Raises the event directly, skipping this class's group handling, so listeners see that
          // the earlier selection is gone.
          if (hadSelection) base.OnSelectedIndexChanged(EventArgs.Empty);
        }
        finally { switching = false; }
        if (wasDropped && Items.Count > 0) DroppedDown = true;
        Invalidate();
        return true;
      }

      private void TypeSearch(string text)
      {
        SetSearch(text);
        if (Focused && Items.Count > 0 && !DroppedDown) DroppedDown = true;
      }

      protected override void OnKeyPress(KeyPressEventArgs e)
      {
        // Printable characters go into the search text, capped at 100 characters, and are marked
        // handled so the combo box does not do its own prefix matching.
        if (!char.IsControl(e.KeyChar) && typed.Length < 100)
        {
          TypeSearch(typed + e.KeyChar);
          e.Handled = true;
          return;
        }
        base.OnKeyPress(e);
      }

      protected override void OnKeyDown(KeyEventArgs e)
      {
        // Backspace trims one typed character. Escape closes the list and clears the search. With
        // nothing typed, both fall through to default handling.
        if (e.KeyCode == Keys.Back && typed.Length > 0)
        {
          TypeSearch(typed.Substring(0, typed.Length - 1));
          e.Handled = true;
          e.SuppressKeyPress = true;
          return;
        }
        if (e.KeyCode == Keys.Escape && typed.Length > 0)
        {
          DroppedDown = false;
          TypeSearch("");
          e.Handled = true;
          e.SuppressKeyPress = true;
          return;
        }
        base.OnKeyDown(e);
      }

      public void ShowEffect(string id)
      {
        // Throws if the id is not in All.
        var choice = All.First(c => c.Id == id);
        // Switches to the effect's category first so the choice is present in Items before it is
        // selected.
        if (Grouped && Category != choice.Category)
        {
          switching = true;
          Category = choice.Category;
          Fill();
          switching = false;
        }
        SelectedItem = choice;
      }

      protected override void OnSelectedIndexChanged(EventArgs e)
      {
        var group = SelectedItem as TikChoiceGroup;
        // A group row picked by the user either opens that category or, for the back row, returns
        // to the category list.
        if (group != null && !switching)
        {
          switching = true;
          Category = group.Back ? null : group.Category;
          Fill();
          SelectedIndex = -1;
          switching = false;
          // Reopening is deferred until the current selection change finishes, and is checked
          // again because the control may be hidden or disposed by then.
          if (IsHandleCreated && Visible)
            BeginInvoke(new Action(delegate {
              if (!IsDisposed && Visible && Enabled)
              {
                Focus();
                DroppedDown = true;
              }
            }));
        }
        base.OnSelectedIndexChanged(e);
      }
    }

    private sealed class TikGiftEffect
    {
      public string Id;
      public string Name;
      /// <summary>
      /// Null means no count; the payload then carries null under "amount".
      /// </summary>
      public int? Amount;

      public TikGiftEffect Copy() { return new TikGiftEffect { Id = Id, Name = Name, Amount = Amount }; }

      public Dictionary<string, object> Payload()
      {
        return new Dictionary<string, object>
        {
          { "effectId", Id },
          { "effectName", Name },
          { "amount", Amount.HasValue ? (object)Amount.Value : null }
        };
      }

      /// <summary>
      /// Name "Rose" with Amount 5 gives "Rose × 5"; with no amount it gives just "Rose".
      /// </summary>
      public string Description { get { return Name + (Amount.HasValue ? " × " + Amount.Value : ""); } }
    }

    private sealed partial class TikEffectList
    {
      public readonly Panel Panel;
      private readonly ToolStripDropDown drop;
      private readonly ToolStripControlHost host;
      private readonly TextBox search;
      private readonly ComboBox categories;
      private readonly CategoryChips chips;
      private readonly ListBox list;
      private readonly Label count;
      private readonly EffectDefinition[] all;
      private readonly Action<string> pick;
      private EffectPicker owner;
      private bool closedByOwner;

      private static string CategoryOf(EffectDefinition d)
      {
        // Blank categories collapse into "Other", and others are trimmed so " Fire " and "Fire"
        // group together.
        return string.IsNullOrWhiteSpace(d.Category) ? "Other" : d.Category.Trim();
      }
    }
  }
}
