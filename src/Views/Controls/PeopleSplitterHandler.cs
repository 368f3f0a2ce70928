#if !WINDOWS
using Microsoft.Maui.Handlers;

namespace CharitySync.Views.Controls;

/// <summary>
/// Off Windows the splitter is drawn as the plain shape it is; nothing raises its drag events, so
/// the divider stays static (see PeopleSplitterView). The Windows handler is in
/// PeopleSplitterView.Windows.cs.
/// </summary>
public sealed class PeopleSplitterHandler : ShapeViewHandler
{
}
#endif
