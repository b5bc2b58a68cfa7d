/*
 * Carries the token field posted in update request bodies.
 */
namespace blabels.Model
{
    public class UpdatePost
    {
        public string token { get; set; }
    }

    public class UpdatePostSubmit
    {
        public string token { get; set; }
    }
}
