public static class CommonResources
{
    // Folder of the project's assets under Resources/
    public const string RESOURCE_PATH = "MeshTrail/";
}
