/*
 * Collects the current password and a new one typed twice, checks them locally, then passes
 * current and new to the supplied change function. A null result closes the dialog with success;
 * any other result is shown as an error under one field. When forced, the first child of Buttons,
 * if it is a button, is relabelled "Выйти". All three fields are cleared when the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace VdiClient;

/// <summary>Смена пароля. При входе по временному пароль нужен обязательно.</summary>
internal sealed class PasswordDialog : FormDialog
{
    /// <summary>
    /// Receives the current password, then the new one, and returns null on success or a message to
    /// show.
    /// </summary>
    readonly Func<string, string, Task<string?>> _change;
    readonly PasswordBox _current;
    readonly PasswordBox _new;
    readonly PasswordBox _repeat;
    readonly TextBlock _currentMessage;
    readonly TextBlock _newMessage;
    readonly TextBlock _repeatMessage;

    public PasswordDialog(bool forced, Func<string, string, Task<string?>> change)
        : base("Сменить пароль", Ui.Lock,
            forced ? "Администратор выдал временный пароль. Придумайте свой — он будет известен только вам."
                : "Для смены нужен текущий пароль.", "Сменить пароль", 448)
    {
        _change = change;

        (_current, _currentMessage) = Field("Текущий пароль", new PasswordBox());
        (_new, _newMessage) = Field("Новый пароль", new PasswordBox(), hint: "Не короче 10 символов и без логина.");
        (_repeat, _repeatMessage) = Field("Повторите новый пароль", new PasswordBox());

        // После смены доступы с прежним паролем перестают работать — предупреждаем заранее.
        Fields.Children.Add(
            Ui.Text("После смены остальные ваши устройства выйдут — там войдите новым паролем.", 12, "Muted", wrap: true)
                .With(t => t.Margin = new Thickness(0, 19, 0, 0)));

        if (forced && Buttons.Children[0] is Button cancel) cancel.Content = "Выйти";

        Loaded += (_, _) => _current.Focus();
        Closed += (_, _) =>
        {
            _current.Clear();
            _new.Clear();
            _repeat.Clear();
        };
    }

    protected override async void Submit()
    {
        // Primary stays disabled while a change is pending, so a second Submit returns here
        // instead of sending another request.
        if (!Primary.IsEnabled) return;

        // Old messages are cleared first, so only the result of this attempt is shown.
        ShowError(_currentMessage, _current, null);
        ShowError(_newMessage, _new, null);
        ShowError(_repeatMessage, _repeat, null);

        if (_current.Password.Length == 0)
        {
            ShowError(_currentMessage, _current, "Введите текущий пароль.");
            _current.Focus();
            return;
        }
        // Length counts characters, so a 9-character password stops here and never reaches the
        // change function.
        if (_new.Password.Length < 10)
        {
            ShowError(_newMessage, _new, "Новый пароль — не короче 10 символов.");
            _new.Focus();
            return;
        }
        if (_new.Password != _repeat.Password)
        {
            ShowError(_repeatMessage, _repeat, "Новые пароли не совпадают.");
            // Only the repeat field is cleared, so the user keeps the new password and retypes
            // just the copy.
            _repeat.Clear();
            _repeat.Focus();
            return;
        }

        Primary.IsEnabled = false;
        Working.Visibility = Visibility.Visible;
        var error = await _change(_current.Password, _new.Password);
        Working.Visibility = Visibility.Hidden;
        Primary.IsEnabled = true;

        if (error == null)
        {
            DialogResult = true;
            return;
        }

        // Ошибка про текущий пароль возвращает к нему, все остальные — к новому.
        if (error.Contains("текущий", StringComparison.OrdinalIgnoreCase))
        {
            ShowError(_currentMessage, _current, error);
            // The rejected current password is cleared for retyping, while the new-password branch
            // below keeps what was typed.
            _current.Clear();
            _current.Focus();
        }
        else
        {
            ShowError(_newMessage, _new, error);
            _new.Focus();
        }
    }
}
