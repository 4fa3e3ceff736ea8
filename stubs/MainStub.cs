// Stand-in for the main program that starts the updater (the real one is not in this repository).
// Arguments: UPDATER.exe NAME INSTALLPATH TEMPSTORAGEPATH DOWNLOADFILE KCOMPATH PARAM
using IIpc;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;

namespace CybeZo.Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class MainStub : IMainService
    {
        private readonly ManualResetEvent started = new ManualResetEvent(false);

        public void ProcessStart()
        {
            started.Set();
        }

        private static int Main(string[] args)
        {
            var stub = new MainStub();
            var host = new ServiceHost(stub);
            host.AddServiceEndpoint(typeof(IMainService), Wcf.Binding, Wcf.Address("ServerAddress", args[1] + "M"));
            host.Open();
            var updater = Process.Start(args[0], args[1]);
            while (!stub.started.WaitOne(100))
            {
                if (updater.HasExited)
                {
                    return updater.ExitCode;
                }
            }
            new ChannelFactory<IUpdateService>(Wcf.Binding, Wcf.Address("ClientAddress", args[1] + "E")).CreateChannel().Update(args[2], args[3], args[4], args[5], args[6]);
            updater.WaitForExit();
            return updater.ExitCode;
        }
    }
}
