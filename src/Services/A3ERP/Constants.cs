/*
 * Holds the bridge version as a compile-time string constant shared by the service.
 */
namespace A3Bridge.Services.A3ERP
{
    static class Constants
    {
        public const string VERSION_BRIDGE = "2.5";
    }
}
