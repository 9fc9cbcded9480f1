/*
 * Contract for filling the database with test data as PrefillDBOptions directs.
 */
using MibeNex.Identity.Core.Models.Options;

namespace MibeNex.Identity.Interfaces
{
    public interface IPrefillDBWithTestDataService
    {
        Task PrefillDBAsync(PrefillDBOptions prefillDBOptions);
    }
}
