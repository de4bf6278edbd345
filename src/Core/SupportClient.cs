using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VdiClient.Core;

/// <summary>Тикет поддержки: беда словами плюс описание компьютера. Без почты,
/// без сторонних сервисов — в брокере его читает оператор линии и отвечает в
/// тот же тикет.</summary>
/// <param name="Id">тикет.</param>
/// <param name="Subject">тема: первая строка обращения.</param>
/// <param name="Status">ждёт ответа, есть ответ или закрыт.</param>
/// <param name="Updated">секунды с последнего события.</param>
/// <param name="Unread">от линии есть письмо, которого клиент не видел.</param>
/// <param name="Messages">переписка, по порядку.</param>
public sealed record SupportTicket(long Id, string Subject, string Status,
                                   long Updated, bool Unread,
                                   IReadOnlyList<SupportMessage> Messages)
{
    /// <summary>
    /// Only the exact lowercase "closed" marks a ticket closed.
    /// </summary>
    public bool Closed => Status == "closed";

    /// <summary>Исходная строка состояния: ждёт ответа, ответ линии или
    /// закрыт. Бейдж «Прочитано» — отдельное поле модели.</summary>
    public string StatusText => Status switch
    {
        "waiting" => Unread ? "ответ Службы поддержки" : "Служба поддержки ответила",
        "closed" => "закрыта",
        _ => "ждёт ответа",
    };
}

/// <summary>Непросмотренные тикеты: ставит главная страница версии.</summary>
public static class SupportBadge
{
    static int _unread;

    /// <summary>Число пришло: стрелка пробросила его в клиент.</summary>
    public static event Action? Changed;

    /// <summary>Сколько тикетов-ответов ждут просмотра. Поле моста: брокер
    /// отдаёт его во `/manifest`, стрелка проталкивает вверх, и индикатор
    /// загорается по всему домену.</summary>
    public static int Unread
    {
        get => _unread;
        set
        {
            // Repeated manifests with the same count raise no Changed, so subscribers fire only on
            // a real change.
            if (_unread == value) return;
            _unread = value;
            Changed?.Invoke();
        }
    }

    internal static void From(JsonElement root)
    {
        // A missing or non-integer "support_unread" leaves the previous count in place rather than
        // resetting it to zero.
        if (root.TryGetProperty("support_unread", out var n) && n.TryGetInt32(out var v))
            Unread = v;
    }
}

/// <summary>Что оставить в тикете: версия и сборка клиента, Windows и последняя
/// ошибка.</summary>
public static class SupportInfo
{
    public static string? LastError { get; set; }

    public static string Text()
    {
        var asm = typeof(SupportInfo).Assembly;
        var ver = asm.GetName().Version;
        // ToString(3) gives three version parts, for example 1.2.3, and an assembly without a
        // version shows "?".
        var line = $"Windows {Environment.OSVersion.Version}, приложение {ver?.ToString(3) ?? "?"}";
        var err = LastError;
        // The error is cut to its first 300 characters: a 1000-character error adds only 300 to
        // the line.
        if (err is { Length: > 0 }) line += "; последняя ошибка: " + (err.Length > 300 ? err[..300] : err);
        return line;
    }
}

/// <summary>Поддержка: сообщение в тикет и чтение переписки. Своя ошибка — те же
/// слова, что у показа и удалённой помощи; «закрыт» — отдельный статус, не
/// текст ошибки.</summary>
public static class SupportApi
{
    public static async Task<List<SupportTicket>> SupportTicketsAsync(this Broker broker)
    {
        var (status, body) = await broker.SendAsync(HttpMethod.Get, "api/v1/support");
        if (status != HttpStatusCode.OK) throw Broker.Failure(status, body);
        using var doc = JsonDocument.Parse(body);
        // Every field except "unread" is required, and GetProperty throws on a missing one. An
        // absent "unread" counts as read, null strings become empty, and a message is the user's
        // only when "from" is exactly "user".
        return [.. doc.RootElement.GetProperty("tickets").EnumerateArray().Select(t => new SupportTicket(
            t.GetProperty("id").GetInt64(), t.GetProperty("subject").GetString() ?? "",
            t.GetProperty("status").GetString() ?? "", t.GetProperty("updated").GetInt64(),
            t.TryGetProperty("unread", out var u) && u.GetBoolean(),
            [.. t.GetProperty("messages").EnumerateArray().Select(m => new SupportMessage(
                m.GetProperty("from").GetString() == "user",
                m.GetProperty("body").GetString() ?? "", m.GetProperty("at").GetInt64()))]))];
    }

    public static async Task CreateTicketAsync(this Broker broker, string body,
                                               string? workplace, string info)
    {
        var (status, reply) = await broker.SendAsync(HttpMethod.Post, "api/v1/support",
            new { body, workplace, info });
        if (status != HttpStatusCode.OK) throw Broker.Failure(status, reply);
    }

    public static async Task ReplyTicketAsync(this Broker broker, long id, string body)
    {
        var (status, reply) = await broker.SendAsync(
            HttpMethod.Post, $"api/v1/support/{id}/reply", new { body });
        // Reply and close expect 204 while creation expects 200, and any other status, 200
        // included, becomes a Failure.
        if (status != HttpStatusCode.NoContent) throw Broker.Failure(status, reply);
    }

    public static async Task CloseTicketAsync(this Broker broker, long id)
    {
        var (status, reply) = await broker.SendAsync(
            HttpMethod.Post, $"api/v1/support/{id}/close", new { });
        if (status != HttpStatusCode.NoContent) throw Broker.Failure(status, reply);
    }

    public static async Task ReadTicketAsync(this Broker broker, long id)
    {
        // отметка о прочтении — не обязательная: не вышло — переписка всё равно
        // открыта, и непросмотренный ответ повиснет до ближайшего входа
        try { await broker.SendAsync(HttpMethod.Post, $"api/v1/support/{id}/read", new { }); }
        catch (BrokerException) { /* переписка не пострадает */ }
    }
}
