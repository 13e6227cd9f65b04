/*
 * Runs PML work requests for a device on the port given to Initialize.
 */
using System.Threading.Tasks;

namespace IXVEVO.Sda.Client
{
    public interface IPMLWorkHandler
    {
        string BitronicsId { get; set; }

        void Initialize(string portName);

        Task<PMLWorkResponse> DoWorkAsync(PMLWorkRequest request, string sdaId);
    }
}
