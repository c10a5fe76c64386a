/*
 * Forwards each reported last user input, a time and a user name, to the Probe supplied at
 * construction.
 */
using SmartPower.Shared.Contracts;
using System;
using System.ServiceModel;

#pragma warning disable 1591

namespace SmartPower.Service {
	/// <summary>
	/// One shared instance serves calls one at a time.
	/// </summary>
	[ServiceBehavior (InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
	class ProbeCommunication : IProbeCommunication {

		Probe _probe;


		public ProbeCommunication (Probe probe) {
			_probe = probe;
		}


		public void SetLastUserInput (DateTime dateTime, string userName)
		{
			_probe.SetLastUserInput (dateTime, userName);
		}
	}
}
#pragma warning restore 1591
