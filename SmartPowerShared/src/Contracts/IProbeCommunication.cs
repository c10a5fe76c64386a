/*
 * WCF contract through which another process reports a user's latest input time and name.
 */
using System;
using System.ServiceModel;

namespace SmartPower.Shared.Contracts
{
    [ServiceContract]
    public interface IProbeCommunication
    {
        [OperationContract]
        void SetLastUserInput(DateTime dateTime, string userName);
    }
}
