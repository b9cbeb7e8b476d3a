/*
 * The contract between ValheimProfilerApp and each profiler tool: the launcher lists a tool by
 * DisplayName, shows its window state and whether it is active, and the app hands on the frame
 * update and the shutdown.
 */
namespace ValheimProfiler.Core
{
    internal interface IProfilerTool
    {
        string Id { get; }
        string DisplayName { get; }
        bool IsWindowVisible { get; }
        bool IsActive { get; }
        void ShowWindow();
        void ToggleWindow();
        void Update();
        void Shutdown();
    }
}
