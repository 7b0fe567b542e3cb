// Stand-in for the maker's VrdWpfControlsLibrary, which is not in this repository: the licence's
// expiry date as the licence window reads it.
namespace VrdWpfControlsLibrary
{
    public class License
    {
        public int Day { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
    }
}
