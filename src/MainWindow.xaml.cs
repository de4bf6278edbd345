/*
 * Main window of a remote-desktop client. It keeps a list of saved servers and signs in to the
 * chosen one through a broker: a server-key check, password, an optional second-factor code, then
 * saved-password and device-token handling. After that it lists the assigned workplaces and opens
 * a session window for each connection. Each page is rebuilt from scratch by ShowServers or
 * ShowWorkplaces, and _onWorkplaces records which one is on screen so handlers for reachability,
 * urgent messages, support replies and updates redraw the right page. Sign-in state is filled by
 * Choose and SignInAsync, consumed by the code and token steps, and cleared by ForgetSignIn and
 * LeaveServer. A BrokerException with status 401 is treated as an expired sign-in and returns the
 * window to the server list.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VdiClient.Core;

namespace VdiClient;

/// <summary>Главный список рабочих мест: сохранённые серверы, вход и подключение через брокер.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Used by OfferUpdate to tell whether this window currently accepts input; while a modal
    /// dialog owned by it is open, the window is disabled and this returns false.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr hwnd);

    /// <summary>
    /// Shared help text for both the help button and the "Инструкция" menu item.
    /// </summary>
    private const string SignInHelp =
        "1. Добавьте сервер: адрес выдаёт администратор (например, pribenex.example).\n2. Нажмите «Подключиться» и войдите своим логином и паролем — это учётка Pribenex, не пароль Windows.\n3. Выберите рабочее место и нажмите «Подключиться». Экран, мониторы, флешки и буфер обмена — кнопкой «Настройки».\n\n«На связи · 24 мс» — сервер отвечает, число — задержка ответа. «Нет связи» — проверьте интернет или VPN.";

    /// <summary>
    /// Persisted app state: saved servers, last and auto-connect server, remembered logins and
    /// broker keys, favorites and per-workplace settings; changes are written by Save.
    /// </summary>
    private readonly Store _store = Store.Shared;
    /// <summary>
    /// Broker of the server being signed into. Choose replaces it only after the key check passes,
    /// and LeaveServer sets it to null; most actions return early when it is null, and
    /// SignInExpired uses null to detect a sign-out already under way.
    /// </summary>
    private Broker? _broker;
    /// <summary>
    /// Server picked last in Choose; LeaveServer does not clear it.
    /// </summary>
    private Server? _server;
    /// <summary>
    /// Login of the current sign-in, shown in the session bar and used as the key for device tokens
    /// and saved passwords.
    /// </summary>
    private string _login = "";
    /// <summary>
    /// Password of the current sign-in; ChangePasswordAsync replaces it with the new one so
    /// AskPasswordChangeAsync can re-save it, and LeaveServer empties it.
    /// </summary>
    private string _password = "";
    /// <summary>
    /// Workplaces from the last successful ResourcesAsync call; the page is drawn from this list.
    /// </summary>
    private List<Resource> _resources = new();
    /// <summary>
    /// Server messages from the same call; the Urgent.Updated handler compares against this list to
    /// skip redraws that would change nothing.
    /// </summary>
    private List<ServerMessage> _messages = new();
    /// <summary>
    /// Set when the last SignInAsync failed with status 401; LoginDialog reads it through a lambda.
    /// </summary>
    private bool _lastRejected;
    /// <summary>
    /// Set when the last SignInAsync failed with code "update_required"; LoginDialog reads it and
    /// can call UpdateRequiredAsync.
    /// </summary>
    private bool _updateRequired;
    /// <summary>
    /// True while ShowUpdate has an update dialog open, so OfferUpdate does not open a second one.
    /// </summary>
    private bool _offeringUpdate;
    /// <summary>
    /// A non-null value means a code step is pending: Choose keeps looping through the code dialog
    /// while it is set, and SubmitCodeAsync clears it when the request is finished or dead.
    /// </summary>
    private LoginChallenge? _challenge;       // запрос сервера на второй фактор
    /// <summary>
    /// Owned copy of the key; ForgetKey zeroes it before dropping the reference.
    /// </summary>
    private byte[]? _helloKey;                // ключ из Windows Hello, полученный при входе
    /// <summary>
    /// Consumed exactly once by KeepDeviceTokenAsync, which reads it and sets it back to null.
    /// </summary>
    private string? _newDeviceToken;          // полученный от сервера токен нового устройства
    /// <summary>
    /// Resource id mapped to the action running on it ("restart", "reset" or anything else for
    /// logoff); while an id is present, Action refuses further actions on that workplace.
    /// </summary>
    private readonly Dictionary<string, string> _powerBusy = [];
    /// <summary>
    /// Restart links on the workplaces page currently shown, by resource id; cleared on each redraw
    /// so only live buttons are repainted.
    /// </summary>
    private readonly Dictionary<string, Button> _restartButtons = [];

    /// <summary>
    /// True while the workplaces page is on screen; handlers use it to decide which page to
    /// rebuild.
    /// </summary>
    private bool _onWorkplaces;

    public MainWindow()
    {
        // Builds the header, hooks the global events, shows the server list and starts watching
        // reachability; the first sign-in attempt waits for Loaded.
        InitializeComponent();
        Theme.Attach(this);
        Brand.Children.Add(Ui.LogoMark(26));
        var title = Ui.Text("Pribenex", 14, "Ink", FontWeights.SemiBold);
        title.Margin = new Thickness(9, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        Brand.Children.Add(title);
        HelpButton.Content = Ui.Label("Как подключиться", Ui.Help, false, "");
        // Any reachability change redraws the page currently shown so its network lines pick up
        // the new state.
        Reachability.Changed += () => { if (_onWorkplaces) ShowWorkplaces(); else ShowServers(); };
        // OnLaunch runs only after the window is loaded, so the dialogs it may open already have a
        // visible owner.
        Loaded += (_, _) => OnLaunch();

        // Срочное предупреждение сервера — поверх всего окна.
        var bubble = new UrgentBubble();
        // Row 1 of the root Grid; this cast requires the window content to be a Grid.
        Grid.SetRow(bubble, 1);
        ((Grid)Content).Children.Add(bubble);
        // The check compares (Id, Read) pairs in order. Example: same ids but one message now read
        // gives a different sequence, so the list is replaced and the page redrawn; an identical
        // sequence returns without work.
        Urgent.Updated += list =>
        {
            if (list.Select(m => (m.Id, m.Read)).SequenceEqual(_messages.Select(m => (m.Id, m.Read))))
                return;
            _messages = list;
            if (_onWorkplaces) ShowWorkplaces();
        };
        // The expiry, support and update handlers are queued on the window's dispatcher rather
        // than run inline.
        Urgent.Expired += () => Dispatcher.BeginInvoke(SignInExpired);
        SupportBadge.Changed += () => Dispatcher.BeginInvoke(() => { if (_onWorkplaces) ShowWorkplaces(); });
        Updater.Found += () => Dispatcher.BeginInvoke(OfferUpdate);
        // Saved servers are drawn first, then reachability watching starts for all of their
        // addresses.
        ShowServers();
        Reachability.Watch(_store.Servers.Select(s => s.Address));
    }

    /// <summary>
    /// Opens the support dialog for the current broker; afterwards the workplaces page is redrawn
    /// so the unread banner and badge match.
    /// </summary>
    private void ShowSupport()
    {
        if (_broker is null) return;
        new SupportDialog(_broker, _resources) { Owner = this }.ShowDialog();
        if (_onWorkplaces) ShowWorkplaces();
    }

    /// <summary>
    /// With no saved servers the add dialog opens at once. Otherwise only a server whose address
    /// equals AutoServer is entered without asking; AutoServer is "" when none is set, and then
    /// Find returns null.
    /// </summary>
    private void OnLaunch()
    {
        // Первый запуск — сразу форма добавления: без сервера окно бессмысленно.
        if (_store.Servers.Count == 0) { AddServer(); return; }
        // Сервер «подключаться при запуске» входит сам, без вопросов.
        var auto = _store.Servers.Find(s => s.Address == _store.AutoServer);
        if (auto is not null) Choose(auto);
    }

    private void OnHelp(object sender, RoutedEventArgs e)
        => Alert("Как подключиться", SignInHelp);

    /// <summary>
    /// A new menu is built on every click, so the check marks always reflect the current
    /// Theme.Choice.
    /// </summary>
    private void OnMenu(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MenuButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var theme = new MenuItem { Header = "Оформление" };
        foreach (var (value, name) in Theme.Choices)
        {
            theme.Items.Add(new MenuItem
            {
                Header = name,
                IsCheckable = true,
                IsChecked = Theme.Choice == value,
                Command = new Relay(() => Theme.Choose(value)),
            });
        }
        menu.Items.Add(theme);
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Инструкция", () => Alert("Как подключиться", SignInHelp)));
        menu.Items.Add(MenuItem("О программе", () => Alert("О программе", Ui.About)));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds the server list page; Pin(null) removes the session bar left from the workplaces
    /// page.
    /// </summary>
    private void ShowServers()
    {
        _onWorkplaces = false;
        Pin(null);
        Page.Children.Clear();
        var heading = Ui.Heading("Ваши серверы", "Выберите сервер, чтобы открыть рабочий стол.");
        heading.Margin = new Thickness(0, 0, 0, 30);
        Page.Children.Add(heading);

        var bar = ListBar("Сохранённые", _store.Servers.Count,
            Ui.Button(Ui.Label("Добавить сервер", Ui.Add, false), AddServer, false, false));
        Page.Children.Add(bar);

        if (_store.Servers.Count == 0)
        {
            Page.Children.Add(Ui.Empty("Серверов пока нет", "Добавьте сервер — адрес выдаёт администратор.",
                Ui.Button(Ui.Label("Добавить сервер", Ui.Add, false), AddServer, true, false)));
            return;
        }
        var last = _store.LastServer;
        // The last-used server goes first, then the rest in stored order. If LastServer matches no
        // saved address, the list is in stored order with no "recent" mark.
        foreach (var server in _store.Servers.Where(s => s.Address == last).Concat(_store.Servers.Where(s => s.Address != last)))
        {
            var row = ServerRow(server, server.Address == last);
            row.Margin = new Thickness(0, 0, 0, 10);
            Page.Children.Add(row);
        }
    }

    /// <summary>
    /// Header bar for a list: the action is docked right and added first, because a DockPanel
    /// stretches its last child to fill the rest, here the label with the count.
    /// </summary>
    private FrameworkElement ListBar(string label, int count, UIElement action)
    {
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(action, Dock.Right);
        bar.Children.Add(action);
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Ui.Text(label, 13, "Ink", FontWeights.SemiBold));
        var number = Ui.Text(count.ToString(), 13, "Muted");
        number.Margin = new Thickness(8, 0, 0, 0);
        left.Children.Add(number);
        bar.Children.Add(left);
        return bar;
    }

    /// <summary>
    /// One server card with three columns: icon, name/address/network lines, and the connect and
    /// "more" buttons.
    /// </summary>
    private FrameworkElement ServerRow(Server server, bool recent)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var box = Ui.IconBox(Ui.ServerIcon(20, "Green"), true, 43);
        box.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(box);

        var text = new StackPanel { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        var line1 = new WrapPanel();
        line1.Children.Add(Ui.Text(server.Name, 15, "Ink", FontWeights.SemiBold));
        if (recent)
        {
            var r = Ui.Text("Недавно использован", 11, "Muted");
            r.Margin = new Thickness(10, 3, 0, 0);
            line1.Children.Add(r);
        }
        // The auto-connect mark appears only on the server whose address equals AutoServer.
        if (_store.AutoServer == server.Address)
        {
            var a = Ui.Text("⚡ при запуске", 11, "Green");
            a.Margin = new Thickness(10, 3, 0, 0);
            line1.Children.Add(a);
        }
        text.Children.Add(line1);
        var address = Ui.Text(server.Address, 13, "Muted");
        address.Margin = new Thickness(0, 3, 0, 0);
        text.Children.Add(address);
        // Reads the cached reachability state; it is redrawn through Reachability.Changed, not
        // polled here.
        var net = Ui.NetworkLine(Reachability.Get(server.Address), true);
        net.Margin = new Thickness(0, 8, 0, 0);
        text.Children.Add(net);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var connect = Ui.Button(Ui.Label("Подключиться", null, true), () => ConnectServer(server), false, false);
        actions.Children.Add(connect);
        var more = new Button
        {
            Style = (Style)FindResource("Link"), Margin = new Thickness(9, 0, 0, 0),
            Padding = new Thickness(10, 8, 10, 8),
            ToolTip = "Ещё", Content = Ui.Glyph(Ui.More, 14, "Ink"),
        };
        // The "more" button builds a fresh menu each time, so the auto-connect check mark is
        // current.
        more.Click += (_, _) => ServerMenu(server, more).IsOpen = true;
        actions.Children.Add(more);
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        var card = Ui.Card(row, false, 20);
        card.MinHeight = 91;
        // Hover swaps the card's brush resource keys and gives the connect button the accent
        // style; leaving restores both.
        void Highlight(bool on)
        {
            card.SetResourceReference(Border.BackgroundProperty, on ? "Recent" : "Panel");
            card.SetResourceReference(Border.BorderBrushProperty, on ? "RecentLine" : "Line");
            connect.Style = (Style)FindResource(on ? "Accent" : "Plain");
        }
        card.MouseEnter += (_, _) => Highlight(true);
        card.MouseLeave += (_, _) => Highlight(false);
        // A double click on the card connects, like the button.
        card.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) ConnectServer(server); };
        // The right-click menu is built once per card; the card is rebuilt whenever the list
        // redraws.
        card.ContextMenu = ServerMenu(server, card);
        return card;
    }

    /// <summary>
    /// Actions for a saved server; the caller decides when to open the menu.
    /// </summary>
    private ContextMenu ServerMenu(Server server, UIElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target };
        menu.Items.Add(MenuItem("Подключиться", () => ConnectServer(server)));
        menu.Items.Add(MenuItem("Изменить…", () => EditServer(server)));
        menu.Items.Add(MenuItem("Проверить связь", () => Reachability.Check(server.Address)));
        menu.Items.Add(new MenuItem
        {
            Header = "Подключаться при запуске", IsCheckable = true,
            IsChecked = _store.AutoServer == server.Address,
            Command = new Relay(() => { _store.AutoServer = _store.AutoServer == server.Address ? "" : server.Address; _store.Save(); ShowServers(); }),
        });
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Удалить…", () =>
        {
            // Removal needs an explicit OK; any other answer leaves everything unchanged.
            if (MessageBox.Show(this, $"Удалить сервер «{server.Name}»?\n\nУдалится только запись в этом приложении — сервер и рабочие столы останутся.",
                    "Pribenex", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // The record and every stored device token for that address are deleted, then the page
            // and the watched address set are refreshed.
            _store.Remove(server);
            DeviceTokens.DeleteAll(server.Address);
            ShowServers();
            Reachability.Watch(_store.Servers.Select(s => s.Address));
        }));
        return menu;
    }

    /// <summary>
    /// Only a server whose cached state is Offline triggers a prompt; any other state, unknown
    /// included, goes straight to Choose.
    /// </summary>
    private void ConnectServer(Server server)
    {
        // Нет связи — предлагаем проверить, а не ждать долгого таймаута.
        if (Reachability.Get(server.Address).Kind != Reachability.Kind.Offline)
        {
            Choose(server);
            return;
        }
        var answer = MessageBox.Show(this,
            $"{server.Name} ({server.Address}) не отвечает. Проверьте интернет или VPN и адрес сервера.\n\n" +
            "«Да» — проверить снова, «Нет» — всё равно подключиться.",
            "Нет связи с сервером", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        // Yes rechecks without connecting, No connects anyway, Cancel does nothing.
        if (answer == MessageBoxResult.Yes) Reachability.Check(server.Address);
        else if (answer == MessageBoxResult.No) Choose(server);
    }

    /// <summary>
    /// Upsert with a null old address adds the server; cancelling the dialog changes nothing.
    /// </summary>
    private void AddServer()
    {
        var dialog = new ServerDialog(null) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        _store.Upsert(dialog.Result, null);
        ShowServers();
        Reachability.Watch(_store.Servers.Select(s => s.Address));
    }

    /// <summary>
    /// Edits a server in place through Upsert keyed by its old address.
    /// </summary>
    private void EditServer(Server server)
    {
        var dialog = new ServerDialog(server) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The address comparison ignores case: "Host.example" to "host.example" counts as the same
        // server and keeps its tokens.
        if (!string.Equals(dialog.Result.Address, server.Address, StringComparison.OrdinalIgnoreCase))
        {
            // Другой адрес — другой сервер: связь и токены устройства относились к старому.
            Reachability.Forget(server.Address);
            DeviceTokens.DeleteAll(server.Address);
        }
        _store.Upsert(dialog.Result, server.Address);
        ShowServers();
        Reachability.Watch(_store.Servers.Select(s => s.Address));
    }

    /// <summary>
    /// Full sign-in sequence for one server; async void, so every failure is shown to the user
    /// inside it and nothing is returned.
    /// </summary>
    private async void Choose(Server server)
    {
        // The server is stored as last-used before any check, so it heads the list even if sign-in
        // fails.
        _store.LastServer = server.Address;
        _store.Save();
        Broker broker;
        // A failing Broker constructor is reported and ends the attempt before anything is sent.
        try { broker = new Broker(server.Address); }
        catch (BrokerException ex) { Alert("Сервер недоступен", ex.Message); return; }
        SetBusy($"Проверяю сервер {server.Name}…");
        var hello = await broker.HelloAsync();
        SetBusy(null);
        // No answer at all: reported with the text from HelloAsync.
        if (hello.Unreachable is not null)
        {
            Alert("Сервер недоступен", $"{server.Name} ({server.Address}): {hello.Unreachable}");
            return;
        }
        // Something answered but returned no broker key, so it is not treated as a broker; no
        // credentials have been sent yet.
        if (hello.Key is null)
        {
            Alert("Это не сервер рабочих мест", $"По адресу {server.Address} отвечает сайт, но не сервер рабочих мест. Проверьте адрес — логин и пароль никуда не отправлены.");
            return;
        }
        // The key seen first is stored for the server; a later mismatch stops before the password
        // is sent. Removing and re-adding the server clears the stored key.
        if (server.BrokerKey is not null && server.BrokerKey != hello.Key)
        {
            Alert("Ключ сервера изменился",
                $"Сервер {server.Name} ({server.Address}) отвечает не тем ключом, что раньше. Это может быть подмена — пароль не отправлен. " +
                "Если администратор переустанавливал сервер, удалите его из списка и добавьте заново.");
            return;
        }
        // First contact: this key becomes the one later answers must match.
        if (server.BrokerKey is null) _store.RememberBrokerKey(hello.Key, server.Address);
        Updater.SiteConfirmed(broker.BaseUrl);
        // The previous broker is disposed only now, after the new one passed every check.
        _broker?.Dispose();
        _broker = broker;
        _server = server;

        // SignInAsync does the actual broker login; the lambdas let the dialog read the latest
        // rejection and update flags after each attempt.
        var dialog = new LoginDialog(
            server,
            SignInAsync,
            () => _lastRejected,
            () => _updateRequired,
            UpdateRequiredAsync,
            null,
            true) { Owner = this };
        // Cancelling login drops the half-done state (pending challenge, new token, Hello key).
        if (dialog.ShowDialog() != true) { ForgetSignIn(); return; }

        string? note = null;       // сообщение, с которым окно кода или входа открывается снова
        // SignInAsync sets _challenge when the server asks for a code; this loop continues until a
        // code is accepted or the user gives up.
        while (_challenge is { } challenge)
        {
            var code = new SecondFactorDialog(
                challenge, _login,
                RememberDetail(server.Address, _login, dialog.SavePassword),
                note,
                SubmitCodeAsync) { Owner = this };
            // The code dialog reports success when SubmitCodeAsync finished the sign-in.
            if (code.ShowDialog() == true) break;
            // Ввести код заново можно, только пока сервер ещё помнит этот запрос;
            // иначе — снова окно входа.
            note = code.Note;
            // Another code window is allowed only while the request is still alive;
            // SubmitCodeAsync clears _challenge when the server has expired or rejected it.
            if (code.Again && _challenge is not null) continue;
            _challenge = null;
            // A dead request means starting over: the login window opens again carrying the code
            // dialog's note, and a successful login there may set a new challenge.
            dialog = new LoginDialog(server, SignInAsync, () => _lastRejected, () => _updateRequired,
                UpdateRequiredAsync, note, false) { Owner = this };
            note = null;
            if (dialog.ShowDialog() != true) { ForgetSignIn(); return; }
        }

        // Password policy runs first because it may return the key that KeepDeviceTokenAsync uses
        // to seal or rewrap the device token.
        var tokenKey = await ApplyPasswordPolicyAsync(_broker!, server.Address, _login, _password, dialog.SavePassword);
        await KeepDeviceTokenAsync(server.Address, _login, tokenKey);

        // Смена пароля по истечении срока — до списка рабочих мест.
        if (_broker!.MustChangePassword && !await AskPasswordChangeAsync(forced: true)) return;
        ShowWorkplaces();
        // While signed in, only this server's reachability is watched.
        Reachability.Watch(new[] { server.Address });     // следим за связью только с этим сервером
        // A failed list fetch during sign-in is only reported once the workplaces page is on
        // screen, then cleared.
        if (_listFailed is { } failed)
        {
            _listFailed = null;
            Alert("Не удалось получить рабочие места", $"{failed} Нажмите «Обновить».");
        }
    }

    /// <summary>Проверить логин и пароль у брокера; без второго фактора — сразу получить рабочий список.</summary>
    private async Task<string?> SignInAsync(string login, string password, byte[]? helloKey)
    {
        // Returns an error text for the login dialog, or null when login succeeded or a code is
        // now required.
        if (_broker is null || _server is null) return "Сервер не выбран";
        // Flags left over from the previous attempt are reset so a stale rejection or challenge
        // never carries over.
        _lastRejected = false;
        _updateRequired = false;
        _challenge = null;
        _newDeviceToken = null;
        _listFailed = null;
        try
        {
            // Any stored device token for this login is sent along, opened with the Windows Hello
            // key when one was given.
            var challenge = await _broker.LoginAsync(login, password,
                DeviceTokens.Load(_server.Address, login, helloKey));
            _login = login;
            _password = password;
            // The previous key is zeroed and a fresh copy of the new one is kept, so the caller's
            // array stays separate.
            ForgetKey();
            _helloKey = helloKey?.ToArray();
            _store.RememberLogin(login, _server.Address);
            if (challenge is not null)
            {
                // The server refused the stored device token, so the local copy is deleted before
                // asking for a code.
                if (challenge.DeviceTokenRejected) DeviceTokens.Delete(_server.Address, login);
                _challenge = challenge;
                return null;                  // просим код — окно входа закроется само
            }
            await SignedInAsync();
        }
        catch (BrokerException ex)
        {
            // Status 401 marks a wrong password for the dialog; the "update_required" code lets it
            // offer an update.
            _lastRejected = ex.Status == 401;
            _updateRequired = ex.Code == "update_required";
            return ex.Message;
        }
        return null;
    }

    /// <summary>Рабочий список и сообщения сервера — после входа.</summary>
    private async Task SignedInAsync()
    {
        // Starts urgent-message tracking and fetches the list; with a forced password change the
        // list stays empty until AskPasswordChangeAsync fetches it.
        if (_broker is null) return;
        // Срочные предупреждения отслеживаются всё время, пока открыт вход на сервер.
        Urgent.Start(_broker);
        // При обязательной смене пароля список пока не запрашиваем.
        if (_broker.MustChangePassword) (_resources, _messages) = (new(), new());
        else
        {
            // Вход уже состоялся: провал списка — не провал входа, о нём скажем после.
            try { (_resources, _messages) = await _broker.ResourcesAsync(); }
            catch (BrokerException ex) { _listFailed = ex.Message; }
        }
        // Urgent gets the messages fetched here, or an empty list when nothing was fetched.
        Urgent.Update(_messages);
    }

    /// <summary>Код из аутентификатора к ожидающему входу: что делать окну кода дальше.</summary>
    private async Task<CodeResult> SubmitCodeAsync(string code, bool remember)
    {
        // Maps broker outcomes to the next step of the code dialog; the catch filters are tried in
        // order, so a 401 "invalid_code" is caught before the general case.
        try
        {
            // The returned device token may be null; KeepDeviceTokenAsync handles both.
            _newDeviceToken = await _broker!.CodeAsync(_challenge!.Pending, code, remember);
        }
        catch (BrokerException ex) when (ex.Status == 401 && ex.Code == "invalid_code")
        {
            return new CodeResult(CodeStep.Restart, ex.Message);     // неверный код — ввести заново здесь же
        }
        catch (BrokerException ex) when (ex.Status is null)
        {
            return new CodeResult(CodeStep.Again, ex.Message);       // сервер недоступен — запрос ещё жив
        }
        catch (BrokerException ex)
        {
            _challenge = null;                                       // запрос истёк или отклонён — снова вход
            return new CodeResult(CodeStep.Retry, ex.Message);
        }
        // The challenge is cleared before SignedInAsync so Choose's loop ends on the next check.
        _challenge = null;
        await SignedInAsync();
        return new CodeResult(CodeStep.Done);
    }

    /// <summary>Почему код не понадобится при следующем входе с этого компьютера.</summary>
    private static string RememberDetail(string address, string login, bool savePassword)
    {
        // With saving unticked and no saved password in the vault for this login, the plain text
        // is used; in every other case the Windows Hello text.
        if (!savePassword && !HelloVault.Has(address, login))
            return "Код не понадобится при входе с этого компьютера.";
        return "Код не понадобится: вход по Windows Hello.";
    }

    /// <summary>
    /// Сохранить полученный при входе токен устройства: без сохранённого пароля — как есть,
    /// с ним — запечатав ключом Windows Hello. Прочие записи токенов удаляются.
    /// </summary>
    private async Task KeepDeviceTokenAsync(string address, string login, byte[]? tokenKey)
    {
        // The token is taken and the field cleared at once, so a token is stored at most once per
        // sign-in.
        var token = _newDeviceToken;
        _newDeviceToken = null;
        try
        {
            // No new token but a new key from a freshly saved password: the existing token is
            // rewrapped from unsealed to sealed with that key.
            if (token is null && tokenKey is not null)
                DeviceTokens.Rewrap(address, login, null, tokenKey);
            if (token is not null)
            {
                // Without a saved password the token is stored unsealed.
                if (!HelloVault.Has(address, login))
                    DeviceTokens.Save(token, address, login, null);
                else
                {
                    // Ключ для запечатывания: переданный, оставшийся от входа или заново из Windows Hello.
                    byte[]? sealKey = tokenKey ?? _helloKey?.ToArray() ?? await HelloVault.TokenKeyAsync(address, login);
                    // If no key can be had, the new token is not stored.
                    if (sealKey is not null)
                    {
                        DeviceTokens.Save(token, address, login, sealKey);
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealKey);
                    }
                }
            }
            // Only this login's record stays; other token records for the address are removed.
            DeviceTokens.DeleteOthers(address, login);
        }
        finally
        {
            // Runs even when saving throws: the key from ApplyPasswordPolicyAsync and the Hello
            // key are both zeroed.
            if (tokenKey is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(tokenKey);
            ForgetKey();
        }
    }

    /// <summary>Вход так и не завершён: забываем и ключ доверия, и полученный токен.</summary>
    private void ForgetSignIn()
    {
        // Resets the sign-in leftovers; a pending challenge would otherwise keep the code loop
        // alive.
        _challenge = null;
        _newDeviceToken = null;
        ForgetKey();
    }

    private void ForgetKey()
    {
        // Zeroed in place before the reference is dropped, so the key bytes do not linger.
        if (_helloKey is { }) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_helloKey);
        _helloKey = null;
    }

    /// <summary>
    /// Set by SignedInAsync, reported and cleared by Choose, reset at each SignInAsync.
    /// </summary>
    private string? _listFailed;   // сообщение о провале получения рабочих мест, если было

    /// <summary>
    /// Предложить новую версию, когда окно свободно: на экране список рабочих мест,
    /// нет открытых подключений и окно доступно для ввода. Отказ запоминается до выхода.
    /// </summary>
    private void OfferUpdate()
    {
        // Needs the workplaces page on screen, no dialog already open, an offer present and no
        // earlier postponement.
        if (_offeringUpdate || !_onWorkplaces || Updater.Offer is not { } offer || Updater.Postponed) return;
        // Идёт подключение — установка его бы оборвала.
        if (Application.Current.Windows.OfType<SessionWindow>().Any()) return;
        // Окно занято другим диалогом.
        if (!IsWindowEnabled(new System.Windows.Interop.WindowInteropHelper(this).Handle)) return;
        // Declining or closing the dialog without launching the installer postpones the offer.
        if (!ShowUpdate(offer, this, false)) Updater.Postpone();
    }

    /// <summary>
    /// Сервер требует более новую версию: предложить обновление — уже найденное
    /// или полученное проверкой сейчас — поверх окна входа.
    /// </summary>
    private async Task UpdateRequiredAsync(Window owner)
    {
        // Uses an offer already found, otherwise checks now; the message appears over the login
        // dialog passed as owner.
        var offer = Updater.Offer ?? await Updater.CheckAsync();
        if (offer is null)
        {
            MessageBox.Show(owner,
                $"Не удалось получить новую версию с сервера. Скачайте Pribenex на сайте {_server?.Address ?? "сервера"} или обратитесь к администратору.",
                "Обновление Pribenex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // now is true here, as the server will not accept this version.
        ShowUpdate(offer, owner, true);
    }

    private bool ShowUpdate(UpdateOffer offer, Window owner, bool now)
    {
        // The flag covers the whole modal dialog so OfferUpdate cannot stack a second one.
        _offeringUpdate = true;
        var dialog = new UpdateDialog(offer, now) { Owner = owner };
        dialog.ShowDialog();
        _offeringUpdate = false;
        // Returns true only when the installer was launched, in which case the app shuts down.
        if (!dialog.Launched) return false;
        // Установщик запущен — приложение закрывается.
        Application.Current.Shutdown();
        return true;
    }

    /// <summary>
    /// Что делать с сохранённым паролем после входа. Если флажок снят, администратор
    /// запретил хранить пароль или Windows Hello недоступен — запись удаляется;
    /// иначе пароль сохраняется, и возвращается ключ для токена устройства.
    /// </summary>
    private async Task<byte[]?> ApplyPasswordPolicyAsync(Broker broker, string address, string login, string password, bool save)
    {
        // The warning appears only when the user asked to save and the server forbids it.
        if (save && !broker.SavePasswordAllowed)
            Alert("Сохранить пароль нельзя",
                "Администратор этого сервера не разрешает хранить пароль на устройствах — вводите его при каждом входе.");

        // Any of unticked, forbidden or Windows Hello unavailable ends in deleting the saved
        // password.
        if (!save || !broker.SavePasswordAllowed || !await HelloVault.IsAvailableAsync())
        {
            // Сохранённая запись удаляется; при снятом флажке — вместе с токеном устройства.
            if (HelloVault.Has(address, login))
            {
                // Unticked: the device token goes too. Otherwise it is rewrapped from the Hello
                // key to unsealed, so it outlives the saved password.
                if (!save) DeviceTokens.Delete(address, login);
                else DeviceTokens.Rewrap(address, login, _helloKey, null);     // пароль удаляется, токен устройства — нет
            }
            HelloVault.Delete(address, login);
            return null;
        }

        // A saved password already exists: nothing is saved and no key is returned, so
        // KeepDeviceTokenAsync uses its other key sources.
        if (HelloVault.Has(address, login)) return null;
        // Returns the new sealing key, or null when Windows Hello did not confirm;
        // KeepDeviceTokenAsync zeroes the returned key.
        var savedKey = await HelloVault.SaveAsync(password, address, login);
        if (savedKey is null)
            Alert("Windows Hello", "Не получилось сохранить: Windows Hello не подтвердил вход. Пароль не сохранён.");
        return savedKey;
    }

    private void ShowWorkplaces()
    {
        // Rebuilds the workplaces page from _resources and _messages; restart links are
        // re-registered as the cards are created.
        _onWorkplaces = true;
        // Обновление предлагается, когда список уже на экране.
        Dispatcher.BeginInvoke(OfferUpdate, System.Windows.Threading.DispatcherPriority.Background);
        Page.Children.Clear();
        _restartButtons.Clear();
        Pin(SessionBar());
        var heading = Ui.Heading("Рабочие места", "Выберите рабочий стол для подключения.", compact: true);
        heading.Margin = new Thickness(0, 0, 0, 23);
        Page.Children.Add(heading);
        // Notice returns null when there is nothing to show, and then no space is taken.
        if (Ui.Notice(_messages, ShowMessages) is { } notice)
        {
            notice.Margin = new Thickness(0, 0, 0, 27);
            Page.Children.Add(notice);
        }
        // Служба поддержки ответила — баннер над списком.
        if (SupportBadge.Unread > 0)
        {
            var open = Ui.Link("Открыть", ShowSupport, null, 12, "Green");
            DockPanel.SetDock(open, Dock.Right);
            var mark = Ui.Glyph("\uE8BD", 16, "Green");
            mark.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(mark, Dock.Left);
            var text = new StackPanel();
            text.Children.Add(Ui.Text("Служба поддержки ответила", 13, "Ink", FontWeights.SemiBold));
            text.Children.Add(Ui.Text(SupportBadge.Unread == 1
                ? "Ответ на вашу заявку — откройте, чтобы прочитать."
                : $"Ответы на заявки: {SupportBadge.Unread}.", 12, "Muted"));
            // Child order matters: the link docks right, the icon left, and the text fills what
            // remains.
            var row = new DockPanel { Children = { open, mark, text } };
            var banner = Ui.Card(row, true, 14);
            banner.Margin = new Thickness(0, 0, 0, 27);
            banner.Cursor = System.Windows.Input.Cursors.Hand;
            banner.MouseLeftButtonUp += (_, _) => ShowSupport();
            Page.Children.Add(banner);
        }
        Page.Children.Add(ListBar("Доступно вам", _resources.Count,
            Ui.Button(Ui.Label("Обновить", Ui.Refresh, false), Refresh, false, false)));
        // The store decides the order; 0 items show the empty state, 1 a wide card, more a
        // two-column grid.
        var ordered = _store.Ordered(_resources).ToList();
        if (ordered.Count == 0)
            Page.Children.Add(Ui.Empty("Рабочие места пока не назначены", "Обратитесь к администратору — после назначения нажмите «Обновить».", null));
        else if (ordered.Count == 1)
            Page.Children.Add(WorkCard(ordered[0], wide: true));
        else
        {
            var grid = new UniformGrid2();
            foreach (var r in ordered) grid.Add(WorkCard(r, wide: false));
            Page.Children.Add(grid.Panel);
        }
    }

    /// <summary>
    /// Shows or hides the pinned session bar; the page's top padding is 22 with the bar and 43
    /// without.
    /// </summary>
    private void Pin(FrameworkElement? bar)
    {
        Pinned.Content = bar;
        PinnedBox.Visibility = bar is null ? Visibility.Collapsed : Visibility.Visible;
        PageBox.Padding = new Thickness(44, bar is null ? 43 : 22, 44, 54);
    }

    /// <summary>
    /// Bar above the workplaces: login, support, optional password change and exit on the right,
    /// server name, address and network state on the left.
    /// </summary>
    private FrameworkElement SessionBar()
    {
        var bar = new DockPanel();
        var links = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        links.Children.Add(Ui.Label(_login, Ui.Person, false, "Muted"));
        // Unread replies add a dot and green color to the support link.
        var support = Ui.Link(SupportBadge.Unread > 0 ? "Поддержка •" : "Поддержка", ShowSupport, "\uE8BD", 12,
            SupportBadge.Unread > 0 ? "Green" : "Muted");
        support.Margin = new Thickness(12, 0, 0, 0);
        support.ToolTip = SupportBadge.Unread > 0 ? "Служба поддержки ответила" : "Написать в поддержку";
        links.Children.Add(support);
        // Смена пароля — только если сервер её разрешает.
        if (_broker?.ChangePasswordAllowed == true)
        {
            // The task is discarded; AskPasswordChangeAsync shows its own errors and results.
            var change = Ui.Link("Сменить пароль", () => _ = AskPasswordChangeAsync(forced: false), Ui.Lock, 12, "Muted");
            change.Margin = new Thickness(12, 0, 0, 0);
            links.Children.Add(change);
        }
        var exit = Ui.Link("Выйти", SignOut, null, 12, "Muted");
        exit.Margin = new Thickness(12, 0, 0, 0);
        links.Children.Add(exit);
        DockPanel.SetDock(links, Dock.Right);
        bar.Children.Add(links);

        if (_server is not null)
        {
            var where = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            where.Children.Add(Ui.ServerIcon(16, "Muted"));
            var name = Ui.Text(_server.Name, 12, "Ink", FontWeights.SemiBold);
            name.Margin = new Thickness(10, 0, 0, 0);
            where.Children.Add(name);
            var address = Ui.Text(_server.Address, 12, "Muted");
            address.Margin = new Thickness(10, 0, 10, 0);
            where.Children.Add(address);
            var rule = new System.Windows.Shapes.Rectangle { Width = 1, Height = 13, Fill = Ui.B("Line"), Margin = new Thickness(0, 0, 10, 0) };
            where.Children.Add(rule);
            where.Children.Add(Ui.NetworkLine(Reachability.Get(_server.Address), false));
            bar.Children.Add(where);
        }
        return new Border { Child = bar, BorderBrush = Ui.B("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 17) };
    }

    /// <summary>
    /// Example: full screen gives "Полный экран · " plus the monitor summary; windowed mode gives
    /// just "В окне".
    /// </summary>
    private string Summary(Resource r)
    {
        var s = _store.Settings(r.Id);
        var parts = new List<string> { s.FullScreen ? "Полный экран" : "В окне" };
        if (s.FullScreen) parts.Add(s.Monitor.Summary);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A workplace card: wide for a single workplace, otherwise a narrow grid cell, each with its
    /// own context menu.
    /// </summary>
    private FrameworkElement WorkCard(Resource r, bool wide)
    {
        var card = new DockPanel { Margin = new Thickness(0, 0, 0, wide ? 10 : 18) };
        var role = Ui.Text(r.IsPool ? "Пул рабочих столов" : "Персональный", 11, "Muted");
        role.HorizontalAlignment = HorizontalAlignment.Right;
        var header = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(role);
        if (r.CanPower)
        {
            var restart = Ui.Link("Перезагрузить", () => Action("restart", r), Ui.Restart, 12, "Muted");
            restart.HorizontalAlignment = HorizontalAlignment.Right;
            restart.Margin = new Thickness(0, 2, -4, 0);
            // По Tag кнопка находит, идёт ли действие на этом рабочем месте.
            restart.ToolTip = "Перезагрузить Windows на этом рабочем месте";
            // The id in Tag lets PaintRestart look the button up in _powerBusy.
            restart.Tag = r.Id;
            _restartButtons[r.Id] = restart;
            PaintRestart(restart);
            header.Children.Add(restart);
        }
        DockPanel.SetDock(header, Dock.Right);
        card.Children.Add(header);
        card.Children.Add(new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = Ui.IconBox(Ui.Glyph(r.IsPool ? "\uE8A9" : Ui.Monitor, 20, "Green").Centered(), true, 44)
        });
        // Favorites get a star after the name.
        var name = Ui.Text(r.Name + (_store.Favorites.Contains(r.Id) ? "  ★" : ""), 18, "Ink", FontWeights.SemiBold);
        var details = Ui.Label(Summary(r), Ui.Monitor, false, "Muted");
        details.Margin = new Thickness(0, 20, 0, wide ? 0 : 20);
        var settings = Ui.Link("Настройки", () => OpenSettings(r), Ui.Settings, 13, "Muted");
        var connect = Ui.Button(Ui.Label("Подключиться", null, true), () => Connect(r), false, true);
        FrameworkElement body;
        if (wide)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Wide layout: the header panel spans both columns of row 0; name and details sit in
            // row 1 column 0, buttons in row 1 column 1.
            Grid.SetColumnSpan(card, 2);
            grid.Children.Add(card);
            var lines = new StackPanel { };
            lines.Children.Add(name);
            lines.Children.Add(details);
            Grid.SetRow(lines, 1);
            grid.Children.Add(lines);
            var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(28, 0, 0, 0) };
            actions.Children.Add(connect);
            settings.HorizontalAlignment = HorizontalAlignment.Right;
            settings.Margin = new Thickness(0, 8, 0, 0);
            actions.Children.Add(settings);
            Grid.SetRow(actions, 1);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            body = grid;
        }
        else
        {
            var panel = new DockPanel();
            var actions = new DockPanel();
            DockPanel.SetDock(connect, Dock.Right);
            actions.Children.Add(connect);
            actions.Children.Add(settings);
            settings.HorizontalAlignment = HorizontalAlignment.Left;
            // Narrow layout: the buttons dock to the bottom and the info stack fills the rest.
            DockPanel.SetDock(actions, Dock.Bottom);
            panel.Children.Add(actions);
            var info = new StackPanel();
            info.Children.Add(card);
            info.Children.Add(name);
            info.Children.Add(details);
            panel.Children.Add(info);
            body = panel;
        }
        var cardBox = Ui.Card(body, false, 23);
        cardBox.MouseEnter += (_, _) => Highlight(true);
        cardBox.MouseLeave += (_, _) => Highlight(false);
        cardBox.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Connect(r); };
        void Highlight(bool on)
        {
            cardBox.SetResourceReference(Border.BackgroundProperty, on ? "Recent" : "Panel");
            cardBox.SetResourceReference(Border.BorderBrushProperty, on ? "RecentLine" : "Line");
            connect.Style = (Style)FindResource(on ? "Accent" : "Plain");
        }
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Подключиться", () => Connect(r)));
        menu.Items.Add(new Separator());
        var logoff = MenuItem("Выйти из Windows", () => Action("logoff", r));
        // Restart and reset start enabled only if the workplace allows power actions.
        var reboot = MenuItem("Перезагрузить", () => Action("restart", r), r.CanPower);
        var reset = MenuItem("Сбросить", () => Action("reset", r), r.CanPower);
        // Availability is recomputed each time the menu opens, because _powerBusy changes while
        // the card stays on screen.
        menu.Opened += (_, _) =>
        {
            // Пока на этом месте идёт действие, другие действия недоступны.
            var free = !_powerBusy.ContainsKey(r.Id);
            logoff.IsEnabled = free;
            reboot.IsEnabled = reset.IsEnabled = r.CanPower && free;
        };
        menu.Items.Add(logoff);
        menu.Items.Add(reboot);
        menu.Items.Add(reset);
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(_store.Favorites.Contains(r.Id) ? "Убрать из избранного" : "В избранное", () =>
        {
            // Remove returns false when the id was absent, so the same call toggles in both
            // directions.
            if (!_store.Favorites.Remove(r.Id)) _store.Favorites.Add(r.Id);
            _store.Save();
            ShowWorkplaces();
        }));
        menu.Items.Add(MenuItem("Настройки…", () => OpenSettings(r)));
        cardBox.ContextMenu = menu;
        return cardBox;
    }

    private void OpenSettings(Resource r)
    {
        // The page is redrawn only when the dialog confirms.
        if (new WorkplaceSettingsDialog(r) { Owner = this }.ShowDialog() == true)
            ShowWorkplaces();   // сводка настроек на карточке обновляется сразу
    }

    /// <summary>
    /// The dialog gets the server name, or "" when no server is set.
    /// </summary>
    private void ShowMessages()
    { new MessagesDialog(_server?.Name ?? "", _messages) { Owner = this }.ShowDialog(); }

    /// <summary>Обновить список рабочих мест и сообщения сервера.</summary>
    private async void Refresh()
    {
        // Fetches the list again and redraws; a server-demanded password change opens the forced
        // dialog, and a 401 leaves the server through BrokerAlert.
        if (_broker is null) return;
        try
        {
            (_resources, _messages) = await _broker.ResourcesAsync();
            Urgent.Update(_messages);
            ShowWorkplaces();
        }
        // Сервер требует сменить пароль — предлагаем сразу.
        catch (BrokerException ex) when (ex.Code == "password_change_required") { await AskPasswordChangeAsync(forced: true); }
        catch (BrokerException ex) { BrokerAlert("Не удалось получить рабочие места", ex); }
        // Reachability is rechecked whether or not the fetch worked.
        if (_server is not null) Reachability.Check(_server.Address);
    }

    /// <summary>
    /// Смена пароля через диалог: принудительная — при входе по истёкшему паролю,
    /// обычная — из панели сессии. Сохранённый на этом компьютере пароль
    /// сразу заменяется новым.
    /// </summary>
    /// <returns><c>true</c> — пароль изменён; <c>false</c> — диалог закрыт без смены.</returns>
    private async Task<bool> AskPasswordChangeAsync(bool forced)
    {
        // Отказ от обязательной смены — выход с сервера.
        if (new PasswordDialog(forced, ChangePasswordAsync) { Owner = this }.ShowDialog() != true)
        {
            // Declining a forced change signs out; declining a voluntary one just returns false.
            if (forced) SignOut();
            return false;
        }
        // Сохранённый пароль заменяется новым; не получилось — запись удаляется.
        string savedNote = "";
        // Re-saving happens only when a saved password already exists for this login; it stores
        // _password, which ChangePasswordAsync set to the new one.
        if (_server is not null && HelloVault.Has(_server.Address, _login))
        {
            var key = await HelloVault.SaveAsync(_password, _server.Address, _login);
            savedNote = key is not null
                ? "\n\nСохранённый на этом компьютере пароль заменён новым."
                : "\n\nСохранённый пароль на этом компьютере не обновился — при следующем входе введите новый.";
            // The returned key is not needed here and is zeroed at once.
            if (key is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            // The note text tells whether saving failed; on failure the outdated saved password is
            // deleted.
            if (savedNote.Contains("не обновился")) HelloVault.Delete(_server.Address, _login);
        }
        // При принудительной смене список ещё не получен.
        if (forced && _broker is not null)
        {
            // A forced change happens before any list was fetched, so it is fetched now.
            try { (_resources, _messages) = await _broker.ResourcesAsync(); Urgent.Update(_messages); }
            catch (BrokerException ex) { BrokerAlert("Не удалось получить рабочие места", ex); }
        }
        if (_onWorkplaces) ShowWorkplaces();
        Alert("Пароль изменён", "Остальные ваши устройства вышли из учётной записи — там войдите новым паролем." + savedNote);
        return true;
    }

    /// <summary>Сменить пароль на сервере; при успехе запомнить новый.</summary>
    private async Task<string?> ChangePasswordAsync(string current, string @new)
    {
        // Returns error text for the dialog, or null on success, after which _password holds the
        // new value.
        if (_broker is null) return "Сервер не выбран";
        try { await _broker.ChangePasswordAsync(current, @new); }
        catch (BrokerException ex) { return ex.Message; }
        _password = @new;
        return null;
    }

    /// <summary>Выйти с сервера: закрыть открытые подключения и вернуться к списку серверов.</summary>
    private void SignOut()
    {
        // The session windows are collected into a list first and then each is closed before
        // leaving.
        foreach (var window in Application.Current.Windows.OfType<SessionWindow>().ToList())
            window.CloseForSignOut();
        LeaveServer();
    }

    /// <summary>Вход больше не действителен: вернуться к списку серверов и сообщить об этом.</summary>
    private void SignInExpired()
    {
        // Null broker means leaving has already started, so repeated expiry signals show one
        // alert.
        if (_broker is null) return;         // выход уже начат — не второй раз
        LeaveServer();
        Alert("Вход на сервер истёк", "Войдите снова.");
    }

    /// <summary>Показать ошибку брокера: при истёкшем входе — выйти, иначе обычным окном.</summary>
    private void BrokerAlert(string title, BrokerException ex)
    {
        // Status 401 is treated as an expired sign-in rather than a plain error.
        if (ex.Status == 401) { SignInExpired(); return; }
        Alert(title, ex.Message);
    }

    /// <summary>После закрытия подключения тихо обновить список; истёкший вход — выход.</summary>
    private async void RecheckSignIn()
    {
        // Silent refresh after a session closes: 401 leaves the server, other broker errors are
        // ignored.
        if (_broker is null) return;
        try
        {
            (_resources, _messages) = await _broker.ResourcesAsync();
            Urgent.Update(_messages);
            if (_onWorkplaces) ShowWorkplaces();
        }
        catch (BrokerException ex) when (ex.Status == 401) { SignInExpired(); }
        catch (BrokerException) { }
    }

    /// <summary>Выйти с сервера: сбросить состояние, показать список серверов и завершить сеанс у брокера.</summary>
    private async void LeaveServer()
    {
        // Clears the session state and shows the server list before logout is awaited, so the UI
        // does not wait on the network.
        Urgent.Stop();
        var broker = _broker;
        // _broker is nulled first, so a SignInExpired arriving during the await returns early.
        _broker = null;
        SupportBadge.Unread = 0;
        _password = "";
        _resources = [];
        _messages = [];
        ShowServers();
        Reachability.Watch(_store.Servers.Select(s => s.Address));
        if (broker is not null)
        {
            // The old broker logs out first and is disposed after that.
            await broker.LogoutAsync();
            broker.Dispose();
        }
    }

    /// <summary>
    /// Runs a power or logoff action after confirmation; the busy entry blocks repeats on the same
    /// workplace until it finishes.
    /// </summary>
    private async void Action(string action, Resource r)
    {
        if (_broker is null || _powerBusy.ContainsKey(r.Id)) return;
        // Any action other than "restart" or "reset" gets the logoff wording.
        var verb = action switch
        {
            "restart" => $"Перезагрузить «{r.Name}»? Несохранённое пропадёт.",
            "reset" => $"Сбросить «{r.Name}»? Машина перезапустится сразу.",
            _ => $"Выйти из Windows на «{r.Name}»? Все программы будут закрыты.",
        };
        if (MessageBox.Show(this, verb, "Pribenex", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // Пока был открыт вопрос, состояние могло измениться — проверяем ещё раз.
        if (_broker is null || _powerBusy.ContainsKey(r.Id)) return;
        _powerBusy[r.Id] = action;
        RepaintRestart(r.Id);
        try
        {
            // The broker's result text is shown under the workplace name.
            Alert(r.Name, await _broker.ActionAsync(action, r.Id));
        }
        catch (BrokerException ex)
        {
            BrokerAlert("Действие не выполнено", ex);
        }
        finally
        {
            // The entry is removed even on failure, so the workplace becomes usable again.
            _powerBusy.Remove(r.Id);
            RepaintRestart(r.Id);
        }
    }

    /// <summary>
    /// Only buttons registered on the page currently shown are repainted; others are skipped.
    /// </summary>
    private void RepaintRestart(string id)
    { if (_restartButtons.TryGetValue(id, out var button)) PaintRestart(button); }

    /// <summary>Кнопка действия <see cref="Action"/>: идёт перезагрузка — подпись меняется.</summary>
    private void PaintRestart(Button button)
    {
        // busy is null when no action runs; only "restart" changes the label, but any action
        // disables and dims the button.
        _powerBusy.TryGetValue((string)button.Tag, out var busy);
        button.Content = Ui.Label(busy == "restart" ? "Перезагружаю…" : "Перезагрузить", Ui.Restart, false);
        button.IsEnabled = busy is null;
        button.Opacity = busy is null ? 1 : 0.6;
    }

    /// <summary>Путь к файлу журнала подключений — только пока журнал включён; иначе <c>null</c>.</summary>
    private static string? SessionLogPath()
    {
        // With logging off, null is passed on; otherwise the folder is created if missing.
        if (!Log.Enabled) return null;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VDI Client");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "session.log");
    }

    /// <summary>
    /// Fetches a connection grant with this workplace's settings and opens a session window for it.
    /// </summary>
    private async void Connect(Resource r)
    {
        if (_broker is null) return;
        // Под каждое подключение — свои настройки: полный экран или окно, монитор, буфер, флешки.
        var settings = _store.Settings(r.Id);
        ConnectGrant grant;
        try
        {
            SetBusy("Подключаюсь к «" + r.Name + "»…");
            // Progress texts from the broker are shown through the dispatcher.
            grant = await _broker.ConnectAsync(r.Id, message => Dispatcher.BeginInvoke(() => SetBusy(message + "…")));
        }
        catch (BrokerException ex)
        {
            // The busy overlay is hidden on both paths, failure and success.
            SetBusy(null);
            BrokerAlert("Не удалось подключиться", ex);
            return;
        }
        SetBusy(null);
        var (layout, primary) = MonitorLayout.Placement(settings.FullScreen, settings.Monitor);
        var session = new SessionWindow(new RdpLaunch(r.Id, "vdi", null, "", 0, 0, 100,
            _broker.GatewayUrl(grant.GatewayPath), grant.Ticket, settings.Clipboard, SessionLogPath(),
            settings.DrivesSpec, layout?.Spec, true), r.Name, settings.FullScreen, r.Id, layout, primary);
        // When the session closes, the list is quietly refreshed and an expired sign-in is
        // detected.
        session.Closed += (_, _) => RecheckSignIn();
        session.Show();
    }

    /// <summary>
    /// Null hides the busy overlay; any text shows it with that text.
    /// </summary>
    private void SetBusy(string? text)
    {
        Busy.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        BusyText.Text = text ?? "";
    }

    private void Alert(string title, string message) => MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Menu item whose command runs the given action; enabled can start it disabled.
    /// </summary>
    private static MenuItem MenuItem(string header, Action action, bool enabled = true)
    { return new MenuItem { Header = header, Command = new Relay(action), IsEnabled = enabled }; }
}
