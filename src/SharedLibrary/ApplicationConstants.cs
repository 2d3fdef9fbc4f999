namespace Torritix.Services.PHome.SharedLibrary
{
    public static class ApplicationConstants
    {
        // group whose contacts and address are used when a device has no group of its own
        public const long DEFAULT_GROUP_ID = 0;
    }
}
