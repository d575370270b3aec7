namespace GarleZa.UI;

/// <summary>The effect an Animation is built with. A catalogue entry: the templates this release
/// knows are code (the web player draws each one), and what the user picked is captured in the
/// Animation's freeform settings — so a template added later never stales an older body. What a
/// template id <i>is</i> lives in the apps, in code.</summary>
/// <param name="Id">The stable identifier an Animation names in its settings.</param>
/// <param name="Title">Human-readable name shown in the template picker.</param>
/// <param name="Detail">A short description shown alongside the title when the picker is expanded.</param>
internal sealed record AnimationTemplate(string Id, string Title, string Detail);
