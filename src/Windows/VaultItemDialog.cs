/*
 * Shows a modal form for one vault item and builds an edited copy of it. The constructor fills the
 * controls from the item's JSON, which is either the object passed in or a new empty login. Access
 * grants for agents appear as list rows, and each row keeps its grant object in its Tag. Save
 * copies the original item, writes the edited fields over the copy and sets Result. Cancel leaves
 * Result pointing at the unchanged original. Messages for screen readers go to a polite live text
 * block.
 */
namespace ZalnoNo.Windows;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Microsoft.VisualBasic;

/// <summary>Adds a new vault item or edits an existing one.</summary>
public sealed class VaultItemDialog : Window
   {
   /// <summary>
   /// Pairs each stored type value with its label for the combo box; the value goes in each item's
   /// Tag and is written back on Save.
   /// </summary>
   static readonly (string Type, string Label)[] Types =
      [
         ("login", "Login"),
         ("ssh", "SSH login"),
         ("rdp", "Remote Desktop login"),
         ("token", "Token or API key"),
         ("note", "Secure note"),
         ("device-code", "Device code"),
         ("share-link", "Share link"),
         ("agent-token", "Agent token"),
         ("card", "Card")
      ];

   readonly ComboBox _type = new();
   readonly TextBox _title = new();
   readonly TextBox _user = new();
   readonly PasswordBox _password = new();
   readonly TextBox _host = new();
   readonly TextBox _url = new();
   readonly TextBox _websites = new() { AcceptsReturn = true, MinLines = 2, TextWrapping = TextWrapping.Wrap };
   readonly TextBox _totp = new();
   readonly TextBox _machine = new();
   readonly TextBox _tags = new();
   readonly TextBox _notes = new() { AcceptsReturn = true, MinLines = 3, TextWrapping = TextWrapping.Wrap };
   readonly ListBox _agents = new() { MinHeight = 70 };
   /// <summary>
   /// Polite live region; setting its Text makes screen readers announce status and error messages
   /// without moving focus.
   /// </summary>
   readonly TextBlock _live = new();
   readonly JsonObject _original;

   public JsonObject Result { get; private set; }

   public VaultItemDialog(JsonObject item)
      {
      // A null item means "add", so the form starts from a bare login object; the window title
      // also branches on null.
      _original = item ?? new JsonObject { ["type"] = "login" };
      // Result starts as the untouched original, so closing or cancelling hands the caller back
      // what it passed in.
      Result = _original;
      Title = item is null ? "Add to the vault" : "Edit " + (string)item["title"]!;
      Width = 560;
      SizeToContent = SizeToContent.Height;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      AutomationProperties.SetLiveSetting(_live, AutomationLiveSetting.Polite);

      foreach (var (type, label) in Types)
         _type.Items.Add(new ComboBoxItem { Content = label, Tag = type });

      // Selects the item whose Tag matches the stored type; a missing or unknown type falls back
      // to the first entry, "login".
      _type.SelectedItem = _type.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == ((string?)_original["type"] ?? "login")) ?? _type.Items[0];
      var fields = _original["fields"] as JsonObject ?? new JsonObject();
      _title.Text = (string)_original["title"] ?? "";
      _user.Text = (string)fields["username"] ?? "";
      _password.Password = (string)fields["password"] ?? "";
      _host.Text = (string)fields["host"] ?? "";
      _url.Text = (string)fields["url"] ?? "";
      _websites.Text = string.Join(Environment.NewLine, VaultImport.Websites(fields));
      _totp.Text = (string)fields["totp"] ?? "";
      _notes.Text = (string)fields["notes"] ?? "";
      _machine.Text = (string)_original["machineId"] ?? "";
      // Tags are shown as one comma-separated line, e.g. ["work","vpn"] becomes "work, vpn"; Save
      // splits it back on commas.
      _tags.Text = string.Join(", ", (_original["tags"] as JsonArray ?? []).Select(t => (string)t!));
      var agents = _original["agentAccess"] as JsonArray ?? [];

      // Each grant is deep-cloned into its row, so removing rows or saving never changes the nodes
      // inside _original.
      foreach (var agent in agents.OfType<JsonObject>().ToArray())
         _agents.Items.Add(GrantRow(agent.DeepClone().AsObject()));

      AutomationProperties.SetName(_agents, "Agents allowed to use this item");

      var grid = new Grid { Margin = new Thickness(12) };
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      var row = 0;
      Row("_Type", _type);
      Row("T_itle", _title);
      Row("_User name", _user);
      var passwordBox = new DockPanel();
      var generate = new Button { Content = "_Generate", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0) };
      generate.Click += (_, _) => Generate();
      DockPanel.SetDock(generate, Dock.Right);
      passwordBox.Children.Add(generate);
      passwordBox.Children.Add(_password);
      // Passing _password as the target sends the access key to the password box itself rather
      // than to the DockPanel around it.
      Row("_Password", passwordBox, _password);
      // Row named the DockPanel, so the inner PasswordBox gets its own accessible name here.
      AutomationProperties.SetName(_password, "Password");
      Row("_Host", _host);
      Row("_Web address", _url);
      Row("_Websites, one per line", _websites);
      Row("Two-factor _setup code", _totp);
      Row("For _machine", _machine);
      Row("Tags (c_ommas)", _tags);
      Row("_Notes", _notes);
      Row("_Agent access", _agents);

      var accessRow = new StackPanel { Orientation = Orientation.Horizontal };
      var allow = new Button { Content = "A_llow an agent…", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0) };
      allow.Click += (_, _) => AddAgent();
      var remove = new Button { Content = "_Remove agent", Padding = new Thickness(8, 2, 8, 2) };
      remove.Click += (_, _) => { if (_agents.SelectedItem is not null) _agents.Items.Remove(_agents.SelectedItem); };
      accessRow.Children.Add(allow);
      accessRow.Children.Add(remove);
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      // The button row goes directly under the agent list, in the value column, with no label.
      Grid.SetRow(accessRow, row++);
      Grid.SetColumn(accessRow, 1);
      grid.Children.Add(accessRow);

      var save = new Button { Content = "_Save", IsDefault = true, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 8, 8, 0) };
      save.Click += (_, _) => Save();
      var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 8, 0, 0) };
      var buttons = new StackPanel { Orientation = Orientation.Horizontal };
      buttons.Children.Add(save);
      buttons.Children.Add(cancel);
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      Grid.SetRow(buttons, row++);
      Grid.SetColumn(buttons, 1);
      grid.Children.Add(buttons);

      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      // The status line spans both columns below the buttons and uses the final row value without
      // incrementing it.
      Grid.SetRow(_live, row);
      Grid.SetColumnSpan(_live, 2);
      grid.Children.Add(_live);

      Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
      Loaded += (_, _) => _title.Focus();

      // Adds one grid row with a label and a control and advances the shared row counter. The
      // access-key underscore is stripped for the accessible name, so "T_itle" becomes "Title".
      void Row(string label, FrameworkElement control, UIElement? target = null)
         {
         grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
         var l = new Label { Content = label, Target = target ?? control, Padding = new Thickness(0, 4, 8, 4) };
         Grid.SetRow(l, row);
         Grid.SetRow(control, row);
         Grid.SetColumn(control, 1);
         control.Margin = new Thickness(0, 2, 0, 2);
         AutomationProperties.SetName(control, label.Replace("_", ""));
         grid.Children.Add(l);
         grid.Children.Add(control);
         row++;
         }
      }

   /// <summary>
   /// Builds the readable row text, e.g. agent "A", scope "reveal", ask false gives "A, may see it,
   /// without asking". Any scope other than "reveal" reads "may use it". Only an explicit false for
   /// ask means "without asking"; a missing ask reads "asks each time". An empty or missing until
   /// adds nothing.
   /// </summary>
   static ListBoxItem GrantRow(JsonObject grant)
      {
      var until = (string?)grant["until"];
      var text = $"{(string?)grant["agent"]}, {((string?)grant["scope"] == "reveal" ? "may see it" : "may use it")}"
         + ((bool?)grant["ask"] == false ? ", without asking" : ", asks each time")
         + (string.IsNullOrEmpty(until) ? "" : ", until " + until);
      return new ListBoxItem { Content = text, Tag = grant };
      }

   void AddAgent()
      {
      // A blank or cancelled answer (InputBox returns an empty string) stops without adding a
      // grant.
      var agent = Interaction.InputBox("Which agent may use this item? For example Robin, Juniper or System Monitor.", "Allow an agent", "");
      if (string.IsNullOrWhiteSpace(agent))
         return;

      var ask = MessageBox.Show(this, "Ask you each time <agent> wants it? (Recommended: Yes.)".Replace("<agent>", agent.Trim()), "Allow an agent", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
      // A positive whole number sets the end date to that many days after today, e.g. "30" gives
      // today plus 30 in yyyy-MM-dd form. Empty, non-numeric, zero or negative input leaves the
      // grant without an until key.
      var days = Interaction.InputBox("For how many days? Leave empty for no end date.", "Allow an agent", "30");
      // Grants created here always have scope "use"; other scopes only come from items loaded with
      // them.
      var grant = new JsonObject { ["agent"] = agent.Trim(), ["scope"] = "use", ["ask"] = ask };

      if (int.TryParse(days, out var d) && d > 0)
         grant["until"] = DateTime.Today.AddDays(d).ToString("yyyy-MM-dd");

      _agents.Items.Add(GrantRow(grant));
      _live.Text = agent.Trim() + " allowed" + (ask ? ", asks each time" : "") + ".";
      }

   void Generate()
      {
      // Each of the 20 positions is drawn independently and uniformly from this alphabet with the
      // cryptographic RandomNumberGenerator.
      const string alphabet = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!@#$%^&*-_=+?";
      var chars = new char[20];
      for (var i = 0; i < chars.Length; i++)
         chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];

      // Put in a digit and a symbol so common password rules pass.
      var digitAt = RandomNumberGenerator.GetInt32(chars.Length);
      // The index ranges 0–7, covering the 8 digit characters.
      chars[digitAt] = "23456789"[RandomNumberGenerator.GetInt32(8)];
      // The symbol's offset from the digit is 1 to 19, taken modulo 20, so it never lands on the
      // digit's slot. For example, digitAt 19 with a draw of 0 gives (19+1+0)%20 = 0.
      chars[(digitAt + 1 + RandomNumberGenerator.GetInt32(chars.Length - 1)) % chars.Length] = "!@#$%^&*-_=+?"[RandomNumberGenerator.GetInt32(13)];
      _password.Password = new string(chars);
      VaultScrub.Remember(_password.Password);
      _live.Text = "New password made: 20 characters, letters, digits and symbols.";
      }

   void Save()
      {
      if (string.IsNullOrWhiteSpace(_title.Text))
         {
         _live.Text = "Give it a title first.";
         _title.Focus();
         return;
         }

      // Keep metadata this dialog doesn't edit.
      var item = _original.DeepClone().AsObject();
      item["type"] = (string)((ComboBoxItem)_type.SelectedItem!).Tag!;
      item["title"] = _title.Text.Trim();
      // Set removes a key when its value is empty, so cleared fields disappear from the JSON
      // instead of being stored as "".
      var fields = item["fields"] as JsonObject ?? [];

      void Set(string key, string value)
         {
         if (value.Length > 0)
            fields[key] = value;
         else
            fields.Remove(key);
         }

      Set("username", _user.Text);
      Set("password", _password.Password);
      Set("host", _host.Text.Trim());
      Set("url", _url.Text.Trim());
      // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF line endings. Blank or
      // whitespace-only lines are dropped, and no sites removes the websites key.
      var sites = _websites.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
      if (sites.Length > 0)
         fields["websites"] = new JsonArray(sites.Select(x => (JsonNode)x).ToArray());
      else
         fields.Remove("websites");
      // Refuse a two-factor code that doesn't parse.
      if (_totp.Text.Trim().Length > 0 && !VaultTotp.TryParse(_totp.Text, out _))
         {
         // Returning here leaves Result and the dialog unchanged; the edits so far went only to
         // the clone.
         _live.Text = "That two-factor code is not a supported otpauth link or base32 secret.";
         _totp.Focus();
         return;
         }
      Set("totp", _totp.Text.Trim());
      Set("notes", _notes.Text);
      item["fields"] = fields;

      if (_machine.Text.Trim().Length > 0)
         item["machineId"] = _machine.Text.Trim();
      else
         item.Remove("machineId");

      // Tags are always written, as an empty array if none, e.g. " a, ,b" gives ["a","b"].
      item["tags"] = new JsonArray(_tags.Text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Select(t => (JsonNode)JsonValue.Create(t)!).ToArray());

      // Rebuilds the grants from the list rows in display order, cloning each Tag so the saved
      // item has its own nodes.
      item["agentAccess"] = new JsonArray(_agents.Items.OfType<ListBoxItem>().Select(i => ((JsonObject)i.Tag!).DeepClone()).ToArray());

      item.Remove("restoredNote");
      VaultScrub.Remember(_password.Password);
      Result = item;
      // Setting DialogResult to true closes the modal window and makes ShowDialog return true.
      DialogResult = true;
      }
   }
