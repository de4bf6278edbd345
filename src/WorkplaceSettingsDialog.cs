/*
 * Edits one resource's connection settings. The constructor reads the stored settings from
 * Store.Shared and builds grouped controls in Fields from them. Handlers keep dependent controls
 * enabled and consistent while the dialog is open. _monitorOptions runs parallel to the monitor
 * combo's items and is rebuilt by ShowMonitors whenever the display setup changes. The shared
 * folder lives only in _shareFolder, and ShowFolder derives the checkbox and caption from it.
 * Submit copies the control state into the settings, saves them and closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using VdiClient.Core;

namespace VdiClient;

/// Настройки подключения к рабочему месту — общие для всех сеансов этого рабочего места.
internal sealed class WorkplaceSettingsDialog : FormDialog
{
    private readonly Resource _resource;
    private readonly ComboBox _screen;
    private readonly ComboBox _monitors;
    private readonly CheckBox _volumes;
    private readonly CheckBox _atStart;
    private readonly CheckBox _onInsert;
    private readonly CheckBox _folder;
    private readonly CheckBox _clipboard;
    private readonly TextBlock _folderPath;
    /// <summary>
    /// An empty string means no folder is shared; the folder checkbox is recomputed from this
    /// length rather than kept on its own.
    /// </summary>
    private string _shareFolder;
    // Варианты подключения к экрану: «Все» и сами экраны в текущей геометрии.
    private List<MonitorChoice.Option> _monitorOptions = new();

    public WorkplaceSettingsDialog(Resource resource) : base("Настройки подключения", Ui.Settings,
        $"{resource.Name} · применяется при следующем подключении.", "Сохранить", 560)
    {
        _resource = resource;
        var s = Store.Shared.Settings(resource.Id);

        Fields.Children.Add(Section("Изображение"));
        var screens = new Grid();
        screens.ColumnDefinitions.Add(new ColumnDefinition());
        screens.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        screens.ColumnDefinitions.Add(new ColumnDefinition());
        // Index 0 means full screen and 1 means windowed; Submit and the defaults handler both
        // rely on this order.
        _screen = Combo(screens, 0, "Экран", ["Полный экран", "В окне"], s.FullScreen ? 0 : 1);
        _monitors = Combo(screens, 2, "Мониторы", [], -1);
        // This call must follow the combo's creation because it fills both the combo and
        // _monitorOptions, which SelectedMonitor reads.
        ShowMonitors(s.Monitor);
        // Monitor choice only applies in full screen, so the list is disabled in windowed mode,
        // and the handler below toggles it with the screen mode.
        _monitors.IsEnabled = s.FullScreen;
        _screen.SelectionChanged += (_, _) => _monitors.IsEnabled = _screen.SelectedIndex == 0;

        // Конфигурация мониторов может смениться, пока диалог открыт: список экранов
        // перестраивается, а выбранный в нём вариант сохраняется.
        EventHandler displays = (_, _) => Dispatcher.BeginInvoke(() => ShowMonitors(SelectedMonitor));
        // The rebuild is posted to the dialog's dispatcher and reads SelectedMonitor at the moment
        // it runs, so the current choice carries over into the new list.
        SystemEvents.DisplaySettingsChanged += displays;
        // SystemEvents is static, so without this unsubscribe it would keep a reference to the
        // closed dialog and keep calling ShowMonitors on it.
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= displays;

        Fields.Children.Add(screens);

        Fields.Children.Add(Section("Доступ к устройствам и данным"));
        // The master box is on if either stored mode is on; the two sub-options are indented by
        // 24.
        _volumes = Check("Флешки и внешние диски этого компьютера",
            s.VolumesAtStart || s.VolumesOnInsert, 0);
        _atStart = Check("Подключать уже вставленные при входе", s.VolumesAtStart, 24);
        _onInsert = Check("Подключать вставленные во время работы", s.VolumesOnInsert, 24);
        _atStart.IsEnabled = _onInsert.IsEnabled = _volumes.IsChecked ?? false;
        _volumes.Checked += (_, _) =>
        {
            _atStart.IsEnabled = _onInsert.IsEnabled = true;
            // If the master is turned on while both sub-options are clear, both are checked, so
            // enabling it does not leave nothing to connect.
            if (_atStart.IsChecked != true && _onInsert.IsChecked != true)
                _atStart.IsChecked = _onInsert.IsChecked = true;
        };
        // Unchecking the master only disables the sub-options and keeps their checks; Submit ANDs
        // them with the master instead.
        _volumes.Unchecked += (_, _) => _atStart.IsEnabled = _onInsert.IsEnabled = false;

        _shareFolder = s.ShareFolder;
        var folder = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var choose = new Button { Style = (Style)Application.Current.FindResource("Plain"), Content = "Выбрать…", VerticalAlignment = VerticalAlignment.Top };
        choose.Click += (_, _) => ChooseFolder();
        DockPanel.SetDock(choose, Dock.Right);
        folder.Children.Add(choose);

        var folderStack = new StackPanel();
        _folder = new CheckBox { Content = "Папка на этом компьютере", IsChecked = _shareFolder.Length > 0 };
        _folderPath = Ui.Text("", 12, "Muted");
        _folderPath.Margin = new Thickness(24, 2, 12, 0);
        _folderPath.TextTrimming = TextTrimming.CharacterEllipsis;
        folderStack.Children.Add(_folder);
        folderStack.Children.Add(_folderPath);
        folder.Children.Add(folderStack);
        Fields.Children.Add(folder);
        // Click runs after the box has toggled. Checking opens the picker, and if the user
        // cancels, _shareFolder stays empty and ShowFolder clears the box again.
        _folder.Click += (_, _) =>
        {
            if (_folder.IsChecked == true) ChooseFolder();
            else _shareFolder = "";
            ShowFolder();
        };
        ShowFolder();

        _clipboard = Check("Буфер обмена", s.Clipboard, 0);
        _clipboard.Margin = new Thickness(0, 14, 0, 0);
        var note = Ui.Text("Без флешек они подключаются вручную — меню «Флешки» на панели сеанса. "
                           + "Флешки, папки и буфер обмена может запретить администратор.", 12, "Muted", null, true);
        note.Margin = new Thickness(0, 12, 0, 0);
        Fields.Children.Add(note);

        var defaults = new Button { Style = (Style)Application.Current.FindResource("Link"), Content = "По умолчанию", FontSize = 12, VerticalAlignment = VerticalAlignment.Center }
            .With(b => DockPanel.SetDock(b, Dock.Left));
        // Resets controls to a fresh WorkplaceSettings, but forces the volumes master on
        // regardless of the defaults.
        defaults.Click += (_, _) =>
        {
            var d = new WorkplaceSettings();
            _screen.SelectedIndex = d.FullScreen ? 0 : 1;
            // If no option matches the default, FindIndex gives -1 and clears the selection;
            // SelectedMonitor then reports All.
            _monitors.SelectedIndex = _monitorOptions.FindIndex(o => o.Choice == d.Monitor);
            _volumes.IsChecked = true;
            _atStart.IsChecked = d.VolumesAtStart;
            _onInsert.IsChecked = d.VolumesOnInsert;
            _clipboard.IsChecked = d.Clipboard;
            _shareFolder = d.ShareFolder;
            ShowFolder();
        };
        Footer.Children.Insert(0, defaults);
    }

    /// Выбранные мониторы; «Все» — пока в списке ничего не выбрано.
    private MonitorChoice SelectedMonitor =>
        _monitors.SelectedIndex is >= 0 and var i && i < _monitorOptions.Count
            ? _monitorOptions[i].Choice
            : MonitorChoice.All;

    /// Заполняет список экранов по текущей конфигурации мониторов и выбирает в нём selected.
    private void ShowMonitors(MonitorChoice selected)
    {
        var screens = DisplayMonitor.Current().Select(d => d.Info).ToList();
        // The saved choice is first resolved against the screens present now, before options are
        // built around it.
        selected = selected.Named(screens);
        _monitorOptions = MonitorChoice.Options(screens, selected);
        _monitors.ItemsSource = _monitorOptions.Select(o => o.Label).ToArray();
        // A choice that is not in the list gives -1, and Math.Max turns that into 0, selecting the
        // first option.
        _monitors.SelectedIndex = Math.Max(0, _monitorOptions.FindIndex(o => o.Choice == selected));
    }

    private void ChooseFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Папка, которая будет видна в рабочем месте как диск" };
        if (_shareFolder.Length > 0) dialog.InitialDirectory = _shareFolder;
        // On cancel the path stays unchanged, but ShowFolder still runs to resync the checkbox
        // that the click may have toggled.
        if (dialog.ShowDialog(this) == true) _shareFolder = dialog.FolderName;
        ShowFolder();
    }

    /// Папка в подписи: внутри профиля пользователя — через «~», иначе полным путём.
    private void ShowFolder()
    {
        _folder.IsChecked = _shareFolder.Length > 0;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _folderPath.Text = _shareFolder.Length == 0 ? "Не выбрана"
            : _shareFolder.StartsWith(home, StringComparison.OrdinalIgnoreCase)
              && (_shareFolder.Length == home.Length || _shareFolder[home.Length] == '\\')
                ? "~" + _shareFolder[home.Length..] : _shareFolder;
        _folderPath.ToolTip = _shareFolder.Length > 0 ? _shareFolder : null;
    }

    /// Подзаголовок группы: слева текст, к правому краю — тонкая линия.
    private static FrameworkElement Section(string title)
    {
        // The text sits in an auto-width column, and the line fills the remaining star column,
        // centred vertically.
        var row = new Grid { Margin = new Thickness(0, 22, 0, 12) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(Ui.Text(title, 13, "Ink", FontWeights.SemiBold));
        var line = new Rectangle { Height = 1, Fill = Ui.B("Line"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(line, 1);
        row.Children.Add(line);
        return row;
    }

    /// <summary>
    /// Adds a captioned combo to the given grid column and returns the combo so the caller can keep
    /// it.
    /// </summary>
    private static ComboBox Combo(Grid grid, int column, string label, string[] items, int selected)
    {
        var stack = new StackPanel();
        var caption = Ui.Text(label, 13, "Ink", FontWeights.Medium);
        caption.Margin = new Thickness(0, 0, 0, 6);
        stack.Children.Add(caption);
        var combo = new ComboBox { ItemsSource = items, SelectedIndex = selected };
        stack.Children.Add(combo);
        Grid.SetColumn(stack, column);
        grid.Children.Add(stack);
        return combo;
    }

    private CheckBox Check(string text, bool value, double indent)
    {
        var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(indent, 8, 0, 0) };
        Fields.Children.Add(box);
        return box;
    }

    protected override void Submit()
    {
        // The settings are fetched again here, filled from the controls and saved under the same
        // resource id.
        var s = Store.Shared.Settings(_resource.Id);
        s.FullScreen = _screen.SelectedIndex == 0;
        s.Monitor = SelectedMonitor;
        s.Clipboard = _clipboard.IsChecked == true;
        var volumes = _volumes.IsChecked == true;
        // Each sub-option is saved as true only when the master box is checked as well.
        s.VolumesAtStart = volumes && _atStart.IsChecked == true;
        s.VolumesOnInsert = volumes && _onInsert.IsChecked == true;
        s.ShareFolder = _shareFolder;
        Store.Shared.SaveSettings(_resource.Id, s);
        DialogResult = true;
    }
}
