// Stand-in for the licence check that Defender calls: no licence server is reachable here, so
// it always refuses. It holds no key and accepts none.
namespace TORDAFEN.NET.Security {
    public static class License {
        public static bool Permit(string productKey) {
            return false;
        }
    }
}
