using System.IO;

namespace PriteVik.Installer.Services;

/// <summary>Product-scoped data paths for the Solvar desktop client.</summary>
public static class ProductPaths
{
    public const string RootFolderName = "PriteVik";
    public const string ProductFolderName = "Solvar";

    public static string DataRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            RootFolderName,
            ProductFolderName);

    public static string DataFile(string fileName) => Path.Combine(DataRoot, fileName);
}
