/*
 * Holds a count beside a list of models; the list starts empty rather than null.
 */
namespace Melnoren.Models
{
    public class FetchResult<T>
    {
        public long Count { set; get; }

        public List<T> Models { set; get; } = new ();
    }
}
