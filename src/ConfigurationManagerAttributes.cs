namespace ValheimVisuals;

/// Holds the tags BepInEx.ConfigurationManager reads off a ConfigDescription's Tags.
///
/// The shape is public and is implemented inside that tool, rather than referenced, so that the
/// two do not have to be compiled together. Nothing here reads it back.
internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? Browsable;
    public string Category;
    public string DispName;
}
