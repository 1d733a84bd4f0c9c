/*
 * Host window contract: size with a change event, zoom, and TrySize beside a CanTrySizes flag.
 */
namespace DorviNor.Desktop.Services;

public interface IDisplayHost
{
    (double Width, double Height) WindowSize { get; }

    event Action WindowSizeChanged;

    void SetZoom(double factor);

    bool CanTrySizes { get; }

    void TrySize(int? width, int? height);
}
