/*
 * Lists the three Chartr modes: Learnr, Chartr and Mapr.
 */
namespace ValbeRia.ViewModels;

public enum ChartrMode
{
    Learnr,
    Chartr,
    Mapr
}
