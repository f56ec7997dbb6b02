/*
 * Plain settable window display flags; a new instance starts visible and snapped to "right".
 */
namespace DashboardService;

public class GuiState
{
    public bool Visible { get; set; } = true;
    public string Snap { get; set; } = "right";
    public bool Available { get; set; }
    public bool Minimized { get; set; }
    public bool Pinned { get; set; }
}
