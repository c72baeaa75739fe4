/*
 * Lists the three capture services a recording can be started with.
 */

namespace ValbeRia.Services;

public enum CaptrServiceKind
{
    WebAppCaptr,
    BrowserCaptr,
    DesktopAppCaptr
}
