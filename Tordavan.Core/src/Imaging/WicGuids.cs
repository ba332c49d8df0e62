namespace Tordavan.Core.Imaging;

/// <summary>The wincodec.h GUIDs the WIC path uses.</summary>
internal static class WicGuids
{
    public static readonly Guid ImagingFactory = new("cacaf262-9370-4615-a13b-9f5539da4c0a");
    public static readonly Guid PixelFormat32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
    public static readonly Guid ContainerFormatHeif = new("e1e62521-6787-405b-a339-500715b5763f");
    public static readonly Guid ContainerFormatRaw = new("fe99ce60-f19c-433c-a3ae-00acefa9ca21");
}
