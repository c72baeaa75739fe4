/*
 * Declares CybrAnalysisState as a class with no members.
 */
namespace ValbeRia.States;

public class CybrAnalysisState
{
}
