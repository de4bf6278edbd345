using System.Windows;
using System.Windows.Controls;
using VdiClient.Core;

namespace VdiClient;

/// <summary>Логин и пароль для входа на сервер.</summary>
internal sealed class LoginDialog : FormDialog
{
    readonly Func<string, string, byte[]?, Task<string?>> _signIn;
    readonly Func<bool> _rejected;
    readonly Func<bool> _updateRequired;
    readonly Button _update;
    readonly Core.Server _server;
    readonly TextBox _login;
    readonly TextBox _shown;
    readonly PasswordBox _password;
    readonly TextBlock _passwordMessage;
    readonly CheckBox _save;
    readonly Button _hello;
    bool _usedSaved;
    bool _busy;
    byte[]? _helloKey;

    /// <summary>Просил ли пользователь запомнить пароль.</summary>
    public bool SavePassword => _save.IsChecked == true && _save.Visibility == Visibility.Visible;

    /// <summary>
    /// With unlock false, Loaded never asks Windows Hello by itself; the stored password is then
    /// used only through the Windows Hello button.
    /// </summary>
    public LoginDialog(Core.Server server, Func<string, string, byte[]?, Task<string?>> signIn,
        Func<bool> rejected, Func<bool> updateRequired, Func<Window, Task> update,
        string? note = null, bool unlock = true)
        : base("Вход на сервер", Ui.Person, "Введите данные вашей рабочей учётной записи.", "Войти", 448)
    {
        _signIn = signIn;
        _rejected = rejected;
        _updateRequired = updateRequired;
        _server = server;

        // Сервер — карточка с адресом и доступностью. Логин подставляется
        // с прошлого входа.
        var who = new StackPanel();
        who.Children.Add(Ui.Text(server.Name, 14, "Ink", FontWeights.SemiBold));
        who.Children.Add(
            Ui.Text(server.Address, 12, "Muted").With(t => t.Margin = new Thickness(0, 3, 0, 7)));
        who.Children.Add(Ui.NetworkLine(Reachability.Get(server.Address), true));

        var line = new DockPanel();
        var icon = Ui.ServerIcon(18, "Green");
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 12, 0);
        line.Children.Add(icon);
        line.Children.Add(who);

        Fields.Children.Add(new Border
        {
            Child = line,
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 20, 0, 2),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Ui.B("Line"),
            Background = Ui.B("Bg"),
        });

        // Пароль можно посмотреть — иначе его не сверить с написанным.
        (_login, _) = Field("Логин", new TextBox { Text = server.Login });

        _password = new PasswordBox();
        _shown = new TextBox { Visibility = Visibility.Collapsed };
        var eye = new Button
        {
            Style = (Style)Application.Current.FindResource("Link"),
            Content = Ui.Glyph(Ui.Eye, 14, "Muted"),
            ToolTip = "Показать пароль",
            Margin = new Thickness(0, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        eye.Click += (_, _) =>
        {
            var show = _shown.Visibility != Visibility.Visible;
            // The text is copied across before switching, so whichever box becomes visible holds
            // what was typed; PasswordText reads only the visible one.
            if (show) _shown.Text = _password.Password; else _password.Password = _shown.Text;
            _shown.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _password.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            eye.ToolTip = show ? "Скрыть пароль" : "Показать пароль";
        };

        // A single Grid cell stacks both boxes and the eye; the eye is added last so it sits on
        // top, right-aligned over the text.
        var stack = new Grid();
        stack.Children.Add(_password);
        stack.Children.Add(_shown);
        stack.Children.Add(eye);
        (_, _passwordMessage) = Field("Пароль", stack);

        // Запомнить пароль — только если в Windows Hello заведён PIN или
        // ключ; без него говорить о защите было бы неверно.
        _save = new CheckBox
        {
            Margin = new Thickness(0, 19, 0, 0), Visibility = Visibility.Collapsed
        };
        var saveLine = new StackPanel();
        saveLine.Children.Add(Ui.Text("Сохранить пароль", 13, "Ink"));
        saveLine.Children.Add(Ui.Text("Для этого сервера на этом компьютере. Открывается Windows Hello.",
            12, "Muted", wrap: true));
        _save.Content = saveLine;
        Fields.Children.Add(_save);

        // Кнопку входа с ключа показываем только когда что-то сохранено:
        // до того у пользователя нет ничего, что Windows могла бы отпереть.
        _hello = new Button
        {
            Content = Ui.Label("Войти с Windows Hello", Ui.Key, false, ""),
            Style = (Style)Application.Current.FindResource("Plain"),
            Visibility = Visibility.Collapsed
        };
        _hello.Click += (_, _) => Unlock();
        DockPanel.SetDock(_hello, Dock.Left);
        // Inserted at index 0 to dock left; _update is inserted at 0 later, so it ends up left of
        // this button.
        Footer.Children.Insert(0, _hello);

        _update = new Button
        {
            Content = Ui.Label("Обновить", Ui.Download, false, ""),
            Style = (Style)Application.Current.FindResource("Accent"),
            Visibility = Visibility.Collapsed
        };
        _update.Click += async (_, _) =>
        {
            _update.IsEnabled = Primary.IsEnabled = false;
            Working.Visibility = Visibility.Visible;
            await update(this);
            Working.Visibility = Visibility.Hidden;
            _update.IsEnabled = Primary.IsEnabled = true;
        };
        DockPanel.SetDock(_update, Dock.Left);
        Footer.Children.Insert(0, _update);

        Loaded += async (_, _) =>
        {
            Reachability.Check(server.Address);
            if (await HelloVault.IsAvailableAsync())
            {
                _save.Visibility = Visibility.Visible;

                if (_login.Text.Length > 0 && HelloVault.Has(server.Address, _login.Text))
                {
                    // Галочку ставим сразу: тогда и то, что ввели своим паролем,
                    // обновится сохранённым, не дожидаясь второго нажатия.
                    _save.IsChecked = true;
                    _hello.Visibility = Visibility.Visible;

                    // Не при каждом открытии просим ключ: кнопка выше
                    // делает то же в любой момент.
                    if (unlock)
                    {
                        // The return skips the note and the focus step; Unlock sets the focus
                        // itself if nothing comes back.
                        Unlock();
                        return;
                    }
                }
            }

            // The note from the caller is shown under the password field, not the login.
            if (note != null) ShowError(_passwordMessage, _password, note);
            if (_login.Text.Length == 0) _login.Focus(); else _password.Focus();
        };

        // Пока идёт проверка пароля, окно не закрывается — иначе вход
        // останется без ответа, а сервер — с активной сессией.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        // Пароль не остаётся в памяти сверх входа.
        Closed += (_, _) =>
        {
            _password.Clear();
            _shown.Clear();
            if (_helloKey != null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(_helloKey);
        };
    }

    string PasswordText => _shown.Visibility == Visibility.Visible ? _shown.Text : _password.Password;

    async void Unlock()
    {
        // Disabled while Windows Hello is asking, so a second click cannot start another request.
        _hello.IsEnabled = false;
        var saved = await HelloVault.LoadAsync(_server.Address, _login.Text.Trim());
        _hello.IsEnabled = true;
        if (saved == null)
        {
            // Отмена — просто обычный ввод. Отказ или нет ключа — тоже не
            // конец: пароль всегда можно набрать.
            _password.Focus();
            return;
        }

        // Both boxes get the saved password, so toggling visibility shows the same text.
        _shown.Text = _password.Password = saved.Password;
        // The key is used only for the submit that follows and is zeroed when the window closes.
        _helloKey = saved.TokenKey;
        _usedSaved = true;
        Submit();
    }

    protected override async void Submit()
    {
        // Primary is disabled for the whole awaited sign-in, so Enter, clicks and Unlock cannot
        // start a second attempt.
        if (!Primary.IsEnabled) return;
        if (_login.Text.Trim().Length == 0)
        {
            ShowError(_passwordMessage, _login, "Введите логин.");
            _login.Focus();
            return;
        }
        if (PasswordText.Length == 0)
        {
            ShowError(_passwordMessage, _password, "Введите пароль.");
            _password.Focus();
            return;
        }

        ShowError(_passwordMessage, _password, null);
        // ShowError above resets only the password border, so the login border is reset here after
        // an empty-login error.
        _login.BorderBrush = Ui.B("Line");
        Primary.IsEnabled = false;
        Working.Visibility = Visibility.Visible;

        // Cleared in finally so the window can close even if the sign-in callback throws.
        _busy = true;
        string? error;
        try
        {
            error = await _signIn(_login.Text.Trim(), PasswordText, _usedSaved ? _helloKey : null);
        }
        finally
        {
            _busy = false;
        }
        Working.Visibility = Visibility.Hidden;
        Primary.IsEnabled = true;
        if (error == null)
        {
            // Setting DialogResult closes the dialog, and ShowDialog returns true.
            DialogResult = true;
            return;
        }

        ShowError(_passwordMessage, _password, error);
        // Read after the awaited attempt, so both flags describe this attempt.
        var stale = _updateRequired();
        _update.Visibility = stale ? Visibility.Visible : Visibility.Collapsed;
        // Обновление главнее: если сервер устарел, повторять вход бессмысленно.
        Primary.Style = (Style)Application.Current.FindResource(stale ? "Plain" : "Accent");

        // Если сохранённый пароль отвергнут, кнопку входа с ключа надо убрать,
        // иначе пользователь так и будет гадать, почему Windows снова просит PIN.
        if (_usedSaved && _rejected())
        {
            // Молча: пароль можно ввести и сохранить заново.
            HelloVault.Delete(_server.Address, _login.Text.Trim());
            _hello.Visibility = Visibility.Collapsed;
            ShowError(_passwordMessage, _password,
                "Сохранённый пароль больше не подходит. "
                + "Введите пароль — его можно будет сохранить заново.");
        }

        _usedSaved = false;
        _helloKey = null;                   // следующая попытка ключ не использует

        // A failed attempt always leaves both password boxes empty.
        _password.Clear();
        _shown.Clear();
        _password.Focus();                  // ввести заново
    }

}
