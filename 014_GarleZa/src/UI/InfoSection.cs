/*
 * Records for an info section's title, subtitle and optional-header text blocks.
 */
namespace GarleZa.UI;

public sealed record InfoBlock(string? Header, string Body);

public sealed record InfoSection(string Title, string Subtitle, InfoBlock[] Blocks);
