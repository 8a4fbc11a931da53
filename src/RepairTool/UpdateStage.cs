/*
 * The phases of the repair window, held in MainWindow.Stage.
 */
namespace Storm.RepairTool
{
    public enum UpdateStage
    {
        RestartAsAdminMessage,
        Repairing,
        ErrorOutcome,
        SuccessOutcome
    }
}
