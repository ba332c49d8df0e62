using System;

namespace Tordavan.App.Services;

/// <summary>Where the licence terms are published: beside the product page.</summary>
public static class Terms
{
    public static Uri Page() => new(TordavanLicensing.ProductPage.AbsoluteUri.TrimEnd('/') + "/terms");
}
