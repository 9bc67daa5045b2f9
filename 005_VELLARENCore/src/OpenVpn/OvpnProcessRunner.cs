using System;  
using System.ServiceModel;
using VELLAREN.Core.DataModels;

namespace VELLAREN.Core.OpenVpn
{
    // Exception thrown when installed OpenVPN binary checksum validation fails
    public class OvpnBinaryChecksumValidationFailedException : System.Exception
    {
        public OvpnBinaryChecksumValidationFailedException(string message)
            :base(message)
        { }
    }

    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "IOvpnProcessRunner", Namespace = "http://VELLAREN.WPF.Service.Wcf")]
    public interface IOvpnProcessRunner
    {

        [System.ServiceModel.OperationContractAttribute(Action = "http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/Start", ReplyAction = "http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/StartResponse")]
        VELLAREN.Core.DataModels.WcfServiceStartResult Start(string validationFilePath, string managementPortPasswordFile);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/Start", ReplyAction = "http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/StartResponse")]
        System.Threading.Tasks.Task<VELLAREN.Core.DataModels.WcfServiceStartResult> StartAsync(string validationFilePath, string managementPortPasswordFile);

        [System.ServiceModel.OperationContractAttribute(Action = "http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/IsAlive", ReplyAction="http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/IsAliveResponse")]
        bool IsAlive(int pid);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/IsAlive", ReplyAction="http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/IsAliveResponse")]
        System.Threading.Tasks.Task<bool> IsAliveAsync(int pid);

        [System.ServiceModel.OperationContractAttribute(Action = "http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/Stop", ReplyAction="http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/StopResponse")]
        bool Stop();
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/Stop", ReplyAction="http://VELLAREN.WPF.Service.Wcf/IOvpnProcessRunner/StopResponse")]
        System.Threading.Tasks.Task<bool> StopAsync();
    }
}
