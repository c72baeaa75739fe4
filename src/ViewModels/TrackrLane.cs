/*
 * Lists the three Trackr lanes in order: to do, in progress, done.
 */
namespace ValbeRia.ViewModels;

public enum TrackrLane
{
    ToDo,
    InProgress,
    Done
}
