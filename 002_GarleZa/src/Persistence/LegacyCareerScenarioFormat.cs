/*
 * Exposes a single public template version constant, currently 11.
 */
namespace GarleZa.Persistence;

public static class LegacyCareerScenarioFormat
{
    public const int TemplateVersion = 11;
}
