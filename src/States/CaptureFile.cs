/*
 * Immutable positional record, equal when both paths and all screen values match.
 */
namespace ValbeRia.States
{
  public record CaptureFile(
    string ImagePath,
    string ThumbPath,
    int ScreenWidth,
    int ScreenHeight,
    int ScreenLeft,
    int ScreenTop
  );
}
