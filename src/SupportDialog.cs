using System.Windows;
using System.Windows.Controls;
using VdiClient.Core;

namespace VdiClient;

/// Поддержка: заявки пользователя и переписка по ним, новая заявка о рабочем месте, ответ и закрытие.
internal sealed class SupportDialog : FormDialog
{
    readonly Broker _broker;
    readonly List<Resource> _resources;
    readonly TextBlock _heading = Ui.Text("", 13, "Ink", FontWeights.SemiBold);
    readonly TextBlock _loadError = Ui.Text("", 12, "Error", wrap: true);
    readonly StackPanel _list = new();
    readonly TextBox _body;
    readonly TextBlock _bodyError;
    readonly ComboBox _workplace;
    readonly StackPanel _ticketLinks = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(-6, 8, 0, 0) };
    List<SupportTicket> _tickets = [];
    SupportTicket? _open;

    public SupportDialog(Broker broker, List<Resource> resources)
        : base("Поддержка", "\uE8BD", "Опишите, что не так, — ответ придёт сюда же.", "Отправить", 620)
    {
        _broker = broker;
        _resources = resources;
        ((Button)Buttons.Children[0]).Content = "Закрыть";

        _heading.Margin = new Thickness(0, 22, 0, 8);
        Fields.Children.Add(_heading);
        _loadError.Visibility = Visibility.Collapsed;
        Fields.Children.Add(_loadError);
        Fields.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Fields.Children.Add(_ticketLinks);

        (_body, _bodyError) = Field("Сообщение", new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxHeight = 180,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        _workplace = new ComboBox
        {
            ItemsSource = new[] { "Без рабочего места" }.Concat(resources.Select(r => r.Name)).ToArray(),
            SelectedIndex = 0, Margin = new Thickness(0, 10, 0, 0),
        };
        Fields.Children.Add(_workplace);

        Loaded += async (_, _) => await ReloadAsync();
    }

    /// Заявки заново; значок непрочитанного на главном окне следует за ними.
    async Task ReloadAsync()
    {
        try
        {
            _tickets = await _broker.SupportTicketsAsync();
            _loadError.Visibility = Visibility.Collapsed;
            SupportBadge.Unread = _tickets.Count(t => t.Unread);
        }
        catch (BrokerException ex)
        {
            _loadError.Text = ex.Message;
            _loadError.Visibility = Visibility.Visible;
        }
        _open = _open is null ? null : _tickets.Find(t => t.Id == _open.Id);
        if (_open is null) ShowList(); else ShowTicket(_open);
    }

    void ShowList()
    {
        _open = null;
        _heading.Text = _tickets.Count == 0 ? "Заявок пока нет" : "Ваши заявки";
        _list.Children.Clear();
        foreach (var ticket in _tickets.OrderByDescending(t => t.Updated))
        {
            var line = new DockPanel();
            if (ticket.Unread)
                line.Children.Add(Ui.Text("•  ", 13, "Green", FontWeights.Bold).With(t => DockPanel.SetDock(t, Dock.Left)));
            line.Children.Add(Ui.Text($"{ticket.StatusText} · {Ui.Day(Date(ticket.Updated))}", 12, "Muted")
                .With(t => { DockPanel.SetDock(t, Dock.Right); t.Margin = new Thickness(12, 0, 0, 0); }));
            line.Children.Add(Ui.Text(ticket.Subject, 13, "Ink", ticket.Unread ? FontWeights.SemiBold : null));
            var open = new Button
            {
                Content = line, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 6),
                Style = (Style)Application.Current.FindResource("Plain"), FontSize = 13,
            };
            open.Click += async (_, _) => await OpenAsync(ticket);
            _list.Children.Add(open);
        }
        _ticketLinks.Children.Clear();
        _workplace.Visibility = Visibility.Visible;
        Primary.IsEnabled = true;
    }

    async Task OpenAsync(SupportTicket ticket)
    {
        _open = ticket;
        ShowTicket(ticket);
        if (!ticket.Unread) return;
        await _broker.ReadTicketAsync(ticket.Id);
        await ReloadAsync();
    }

    void ShowTicket(SupportTicket ticket)
    {
        _heading.Text = $"{ticket.Subject} · {ticket.StatusText}";
        _list.Children.Clear();
        foreach (var message in ticket.Messages)
        {
            var bubble = new StackPanel();
            bubble.Children.Add(Ui.Text($"{(message.FromUser ? "Вы" : "Служба поддержки")} · {Date(message.At):d MMMM, HH:mm}", 11, "Muted"));
            bubble.Children.Add(Ui.Text(message.Body, 13, "Ink", wrap: true).With(t => t.Margin = new Thickness(0, 4, 0, 0)));
            var card = Ui.Card(bubble, !message.FromUser, 12);
            card.Margin = message.FromUser ? new Thickness(80, 0, 0, 8) : new Thickness(0, 0, 80, 8);
            _list.Children.Add(card);
        }
        _ticketLinks.Children.Clear();
        _ticketLinks.Children.Add(Ui.Link("К заявкам", ShowList, "\uE72B"));
        if (!ticket.Closed)
            _ticketLinks.Children.Add(Ui.Link("Закрыть заявку", async () =>
            {
                try { await _broker.CloseTicketAsync(ticket.Id); }
                catch (BrokerException ex) { ShowError(_bodyError, _body, ex.Message); }
                await ReloadAsync();
            }, Ui.Close));
        _workplace.Visibility = Visibility.Collapsed;
        Primary.IsEnabled = !ticket.Closed;
    }

    protected override async void Submit()
    {
        if (!Primary.IsEnabled) return;
        var body = _body.Text.Trim();
        if (body.Length == 0)
        {
            ShowError(_bodyError, _body, "Опишите проблему.");
            _body.Focus();
            return;
        }
        ShowError(_bodyError, _body, null);
        Primary.IsEnabled = false;
        Working.Visibility = Visibility.Visible;
        try
        {
            if (_open is { } ticket) await _broker.ReplyTicketAsync(ticket.Id, body);
            else await _broker.CreateTicketAsync(body,
                _workplace.SelectedIndex > 0 ? _resources[_workplace.SelectedIndex - 1].Id : null, SupportInfo.Text());
            _body.Clear();
        }
        catch (BrokerException ex)
        {
            ShowError(_bodyError, _body, ex.Message);
        }
        Working.Visibility = Visibility.Hidden;
        Primary.IsEnabled = true;
        await ReloadAsync();
    }

    static DateTime Date(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
}
