/*
 * A dialog for editing the connection settings of the projector slots. It works on copies of the
 * stored configurations, so the stored list is untouched until Save passes validation and hands
 * the copies to the controller. The controller's Access object decides row by row whether editing
 * is allowed. Rows it refuses are blocked from editing and shown dimmed, and they are refreshed
 * again after each cell edit and whenever the licence changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Theater.Windows.Licensing;
using Theater.Windows.Models;
using Theater.Windows.Services;

namespace Theater.Windows;

public partial class ProjectorSettingsWindow : Window
{
    private readonly LocalSettings _settings;
    private readonly ProjectorController _projectors;
    private readonly ObservableCollection<ProjectorConfiguration> _editable;

    public ProjectorSettingsWindow(LocalSettings settings,
        ProjectorController projectors, LicenseController licensing)
    {
        InitializeComponent();
        _settings = settings;
        _projectors = projectors;
        // Copying each entry means that edits, and a dialog closed without saving, leave
        // settings.Projectors unchanged.
        _editable = new ObservableCollection<ProjectorConfiguration>(settings.Projectors.Select(
            item => new ProjectorConfiguration
            {
                Slot = item.Slot,
                Name = item.Name,
                Host = item.Host,
                Port = item.Port,
                Password = item.Password
            }));
        ProjectorGrid.ItemsSource = _editable;
        RestrictionText.Text = UiText.Get("demoRestrictions", settings.Language);
        ProjectorGrid.BeginningEdit += (_, e) =>
        {
            // The access check is given the whole edited collection, not only this slot, so
            // whether one row may be edited can depend on the other rows.
            if (e.Row.Item is ProjectorConfiguration projector &&
                !_projectors.Access.CanEdit(_editable, projector.Slot))
            {
                e.Cancel = true;
                RestrictionText.Text = UiText.Get("demoProjectorBlocked", settings.Language);
            }
        };
        ProjectorGrid.LoadingRow += (_, e) => RefreshRow(e.Row);
        // The refresh is deferred because the edited value is not yet committed to the item when
        // CellEditEnding fires.
        ProjectorGrid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(RefreshRows);
        licensing.Changed += RefreshRows;
        Closed += (_, _) => licensing.Changed -= RefreshRows;
    }

    private async void TestProjector_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int slot } button) return;
        // The cell and then the row are committed so that a value still being typed reaches
        // _editable before it is tested.
        ProjectorGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        ProjectorGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        try
        {
            button.Content = "Testing…";
            var state = await _projectors.TestCandidateAsync(_editable, slot);
            // Any shutter state other than Open or Closed is shown as "Unknown".
            button.Content = state.Shutter == ProjectorShutterState.Open ? "Open" : state.Shutter == ProjectorShutterState.Closed ? "Closed" : "Unknown";
        }
        catch (DemoRestrictionException ex)
        {
            button.Content = "🔒";
            RestrictionText.Text = UiText.Get(ex.TextKey, _settings.Language);
        }
        catch (UnauthorizedAccessException)
        {
            button.Content = "Auth error";
        }
        catch
        {
            button.Content = "Offline";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ProjectorGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        ProjectorGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        try
        {
            // Validation compares the stored list with the edited copies before anything is
            // changed or saved.
            _projectors.Access.ValidateChanges(_settings.Projectors, _editable);
            foreach (var item in _editable)
            {
                var original = _settings.Projectors.Single(p => p.Slot == item.Slot);
                if (item.Name != original.Name)
                    item.Name = new string(item.Name.Take(3).ToArray());
                if (item.Port != original.Port)
                    item.Port = Math.Clamp(item.Port, 1, 65535);
            }
            _projectors.SaveConfigurations(_editable);
            DialogResult = true;
        }
        catch (DemoRestrictionException)
        {
            RestrictionText.Text = UiText.Get("demoProjectorBlocked", _settings.Language);
        }
        catch (Exception ex)
        {
            RestrictionText.Text = ex.Message;
        }
    }

    private void RefreshRow(DataGridRow row)
    {
        if (row.Item is not ProjectorConfiguration projector) return;
        var editable = _projectors.Access.CanEdit(_editable, projector.Slot);
        // Rows that cannot be edited are drawn at 45% opacity and given a locked tooltip.
        row.Opacity = editable ? 1 : .45;
        row.ToolTip = editable ? null : "🔒 " +
            UiText.Get("demoProjectorBlocked", _settings.Language);
    }

    private void RefreshRows()
    {
        foreach (var item in _editable)
        {
            // ContainerFromItem returns null for rows that are not currently realized. Those rows
            // are not skipped for good, because LoadingRow styles them when they are created.
            if (ProjectorGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
                RefreshRow(row);
        }
    }
}
