using Godot;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// Settings screen for the game's music. The song settings fill its content
/// and put their actions as buttons in the page footer.
/// </summary>
public partial class SongsScreen : SettingsScreen
{
    public SongsScreen()
    {
    }

    protected override string BackLabel => "SETTINGS";

    protected override string Title => GarleZa.Loc.T("SONGS");

    protected override void PopulateContent(VBoxContainer content)
    {
        MenuPage page = MenuPage.Of(content);
        // The footer is read once here, and each button the settings create is added to it.
        HBoxContainer footer = page.Footer;
        SongsSettings.Populate(
            content,
            this,
            (text, action) =>
            {
                Button button = MenuPage.FooterKey(UiKit.DialogButton(text, action));
                footer.AddChild(button);
                // The button is returned so the settings code can keep hold of it.
                return button;
            });
    }

    protected override void GoBack()
    {
        // Leaving the screen stops any preview.
        MusicAudio.Instance?.EndPreview();
        UiAudio.Instance?.PlayClack();
        GetTree().ChangeSceneToFile("res://scenes/settings.tscn");
    }
}
