/*
 * Lists the three capture services a recording can be started with.
 */
using ValbeRia.States;

namespace ValbeRia.Services;

public enum CaptrServiceKind
{
    WebAppCaptr,
    BrowserCaptr,
    DesktopAppCaptr
}
