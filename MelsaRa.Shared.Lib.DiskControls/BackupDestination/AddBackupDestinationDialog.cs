using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// The first step of adding a destination when several types are offered: one button per type of
/// <see cref="Options"/>' effective types; the chosen type's own dialog then asks for the details.
/// </summary>
public class AddBackupDestinationDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly StackPanel _types;

    public AddBackupDestinationDialog(IBackupDestinationEnvironment environment)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        var panel = DestinationDialogForm.Begin(this, Properties.Resources.BackupDestinations_SelectType,
            Properties.Resources.BackupDestinations_SelectTypeDescription);
        _types = new StackPanel();
        panel.Children.Add(_types);
        var cancel = new Button
        {
            Content = UI.Properties.Resources.Action_Cancel,
            IsCancel = true,
            MinWidth = 80,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        panel.Children.Add(cancel);
        Loaded += (_, _) => ShowTypes();
    }

    /// <summary>What the host offers; decides the type buttons.</summary>
    public BackupDestinationDialogOptions Options { get; set; } = new BackupDestinationDialogOptions();

    /// <summary>The destination the chosen type's dialog produced (null until then).</summary>
    public BackupDestination? NewDestination { get; private set; }

    private void ShowTypes()
    {
        _types.Children.Clear();
        foreach (var type in Options.EffectiveTypes)
        {
            var (name, description) = TypeTexts(type);
            var content = new StackPanel { Margin = new Thickness(4) };
            content.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
            content.Children.Add(new TextBlock { Text = description, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
            var button = new Button
            {
                Content = content,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6),
            };
            button.Click += (_, _) => Choose(type);
            _types.Children.Add(button);
        }
    }

    private void Choose(BackupDestinationType type)
    {
        var destination = BackupDestinationDialogs.ShowAdd(type, _environment, Options, this);
        if (destination != null)
        {
            NewDestination = destination;
            DialogResult = true;
        }
    }

    private static (string Name, string Description) TypeTexts(BackupDestinationType type) => type switch
    {
        BackupDestinationType.NetworkShare => (Properties.Resources.BackupDestinations_Type_NetworkShare, Properties.Resources.BackupDestinations_Type_NetworkShare_Desc),
        BackupDestinationType.WebDav => (Properties.Resources.BackupDestinations_Type_WebDav, Properties.Resources.BackupDestinations_Type_WebDav_Desc),
        BackupDestinationType.S3Compatible => (Properties.Resources.BackupDestinations_Type_S3Compatible, Properties.Resources.BackupDestinations_Type_S3Compatible_Desc),
        _ => (Properties.Resources.BackupDestinations_Type_LocalFolder, Properties.Resources.BackupDestinations_Type_LocalFolder_Desc),
    };
}
