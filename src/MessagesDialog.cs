using System.Windows;
using System.Windows.Controls;
using VdiClient.Core;

namespace VdiClient;

/// Сообщения сервера — диалог без полей: сообщения и одна кнопка.
internal sealed class MessagesDialog : FormDialog
{
    public MessagesDialog(string serverName, IReadOnlyList<ServerMessage> messages)
        : base("Сообщения сервера", Ui.Calendar, null, "Понятно", 520)
    {
        var list = Ui.MessagesList(serverName, messages);
        list.Margin = new Thickness(0, 20, 0, 0);
        Fields.Children.Add(new ScrollViewer
        {
            Content = list, MaxHeight = 440, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        // Одна кнопка: вместо ссылки «Отмена» встаёт действие.
        Buttons.Children.RemoveAt(0);
    }

    protected override void Submit() => DialogResult = true;
}
