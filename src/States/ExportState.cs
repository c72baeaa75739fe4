/*
 * Declares ExportState as a class with no members.
 */
namespace ValbeRia.States;

public class ExportState
{
}
