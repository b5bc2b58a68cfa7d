/*
 * Contract for an asynchronous license check with no inputs or result.
 */
using System.Threading.Tasks;

namespace blabels
{
    public interface ICheckLicense
    {
        Task check();
    }
}
