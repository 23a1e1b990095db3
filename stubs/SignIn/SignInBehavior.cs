// Stand-in for the sign-in service, which puts the signed-in caller's claims into the security
// context of each call. This host has no such service: the behaviour below gives every call the
// claims of the user named in the host's appSettings (SignIn.UserName, SignIn.CurrentDomain,
// SignIn.SuperUser), with that user's SID and its groups' SIDs from the directory stand-in.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.DirectoryServices;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;

namespace Security.Stubs.SignIn
{
    /// <summary>
    /// The behaviourExtension element that switches the sign-in stand-in on from configuration.
    /// </summary>
    public class SignInBehaviorElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(SignInBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new SignInBehavior();
        }
    }

    /// <summary>
    /// Adds the claims inspector to every endpoint of the service.
    /// </summary>
    public class SignInBehavior : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher channelDispatcher in host.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                    endpoint.DispatchRuntime.MessageInspectors.Add(new SignInInspector());
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }
    }

    /// <summary>
    /// Gives each incoming call a ServiceSecurityContext that holds the configured caller's claims.
    /// </summary>
    public class SignInInspector : IDispatchMessageInspector
    {
        private const string CurrentDomainClaimType = "urn:minotia:security:authorization/CurrentDomain";
        private const string UserNameClaimType = "urn:oasis:names:tc:SAML:2.0:nameid-format:WindowsDomainQualifiedName/UserName";
        private const string PKsClaimType = "urn:minotia:security:authorization/PKs";
        private const string SuperUserClaimType = "urn:minotia:security:authorization/SuperUser";

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            List<Claim> claims = new List<Claim>();
            string userName = ConfigurationManager.AppSettings["SignIn.UserName"];
            if (!string.IsNullOrEmpty(userName))
            {
                claims.Add(new Claim(UserNameClaimType, userName, Rights.PossessProperty));
                string sid = DirectoryData.FindSid(userName);
                if (sid != null)
                {
                    claims.Add(new Claim(PKsClaimType, sid, Rights.PossessProperty));
                    foreach (string groupSid in DirectoryData.GroupSidsOf(sid))
                        claims.Add(new Claim(PKsClaimType, groupSid, Rights.PossessProperty));
                }
            }
            string currentDomain = ConfigurationManager.AppSettings["SignIn.CurrentDomain"];
            if (!string.IsNullOrEmpty(currentDomain))
                claims.Add(new Claim(CurrentDomainClaimType, currentDomain, Rights.PossessProperty));
            if (string.Equals(ConfigurationManager.AppSettings["SignIn.SuperUser"], "true", StringComparison.OrdinalIgnoreCase))
                claims.Add(new Claim(SuperUserClaimType, true, Rights.PossessProperty));

            List<IAuthorizationPolicy> policies = new List<IAuthorizationPolicy>();
            policies.Add(new ClaimsPolicy(new DefaultClaimSet(ClaimSet.System, claims)));
            OperationContext.Current.IncomingMessageProperties.Security = new SecurityMessageProperty();
            OperationContext.Current.IncomingMessageProperties.Security.ServiceSecurityContext = new ServiceSecurityContext(policies.AsReadOnly());
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }

    /// <summary>
    /// An authorization policy that issues one fixed claim set.
    /// </summary>
    public class ClaimsPolicy : IAuthorizationPolicy
    {
        private readonly ClaimSet claims;
        private readonly string id = Guid.NewGuid().ToString();

        public ClaimsPolicy(ClaimSet claims)
        {
            this.claims = claims;
        }

        public string Id
        {
            get { return id; }
        }

        public ClaimSet Issuer
        {
            get { return ClaimSet.System; }
        }

        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            evaluationContext.AddClaimSet(this, claims);
            return true;
        }
    }
}
