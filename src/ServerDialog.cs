using System.Windows.Controls;
using VdiClient.Core;

namespace VdiClient;

/// <summary>Добавить сервер (null) или изменить сохранённый.</summary>
internal sealed class ServerDialog : FormDialog
{
    readonly Server? _server;
    readonly TextBox _address;
    readonly TextBox _name;
    readonly TextBlock _addressMessage;

    /// <summary>Сервер с введёнными названием и адресом.</summary>
    public Server Result { get; private set; } = new();

    public ServerDialog(Server? server)
        : base(server is null ? "Добавить сервер" : "Изменить сервер", Ui.Add,
            server is null ? "Адрес выдаёт администратор." : null, "Сохранить", 448)
    {
        _server = server;
        (_address, _addressMessage) = Field("Адрес сервера", new TextBox { Text = server?.Address ?? "" },
            "Его даёт администратор, например pribenex.example или dispatcher:555.");
        (_name, _) = Field("Название", new TextBox { Text = server?.Name ?? "" },
            "Можно оставить пустым — тогда будет адрес.");
        Loaded += (_, _) => _address.Focus();
    }

    protected override void Submit()
    {
        var address = Ui.NormalizedAddress(_address.Text);
        if (address is null)
        {
            ShowError(_addressMessage, _address, "Проверьте адрес сервера.");
            _address.Focus();
            return;
        }
        var name = _name.Text.Trim();
        Result = new Server { Name = name.Length > 0 ? name : address, Address = address, Login = _server?.Login ?? "" };
        DialogResult = true;
    }
}
