using System;
using System.Collections.Generic;
using System.Linq;
using NetFwTypeLib;

namespace WelmeTec
{
    internal class FWManager
    {
        private const string DALREDORVSA_AGENT_PORT_NAME = "Dalredor VSA for View Server Agent port";

        private const string PROGID_OPEN_PORT = "HNetCfg.FWOpenPort";
        private const string PROG_ID_AUTHORIZED_APPLICATION = "HNetCfg.FwAuthorizedApplication";

        private Logger logger;

        private AgentConfig config;

        private INetFwMgr fwManager = null;

        private NET_FW_PROFILE_TYPE2_[] types = new NET_FW_PROFILE_TYPE2_[3];

        public FWManager(AgentConfig config)
        {
            types[0] = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN;
            types[1] = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE;
            types[2] = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC;

            this.config = config;
            logger = Logger.Instance;
            try
            {
                Type type = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
                fwManager = Activator.CreateInstance(type) as INetFwMgr;
                if (fwManager == null)
                {
                    throw new Exception("FWManager: fwManager is NULL");
                }
            }
            catch (Exception ex)
            {
                logger.Write("FWManager: Can't create Firewall Manager Instance: {0}", ex.Message);
                logger.Write("FWManager: Firewall manager service disabled or not installed");
            }
        }

        protected bool IsPortOpened(int portNumber)
        {
            if (!IsFirewallEnabled)
            {
                logger.Write("FWManager: Test firewall port {0}. Firewall disabled. Operation skipped", portNumber);
                return true;
            }

            INetFwProfile currentProfile = fwManager.LocalPolicy.CurrentProfile;

            INetFwOpenPorts ports = currentProfile.GloballyOpenPorts;

            IEnumerable<INetFwOpenPort> enumerable = ports.Cast<INetFwOpenPort>();

            var openPort = enumerable.FirstOrDefault(x => x != null && x.Port == portNumber && x.Enabled);

            if (openPort == null)
            {
                return false;
            }
            
            return true;
        }

        public bool OpenPort()
        {
            if (!IsFirewallEnabled)
            {
                logger.Write("FWManager: Opening firewall port {0}. Firewall disabled. Operation skipped", config.Port);
                return true;
            }

            if (IsPortOpened(config.Port))
            {
                logger.Write("FWManager: Opening firewall port {0}. Port already opened. Operation skipped", config.Port);
                return true;
            }
        
            bool res = true;

            try
            {
                if (IsVistaOrSeven())
                {
                    SetPortStateVista7(true);
                }
                else
                {
                    OpenPortXP();
                }                                
            }
            catch
            {
                res = false;
            }

            return res;
        }

        private void OpenPortXP()
        {
            Type ruleType = Type.GetTypeFromProgID(PROGID_OPEN_PORT);
            INetFwOpenPort rule = Activator.CreateInstance(ruleType) as INetFwOpenPort;

            if (rule == null)
            {
                logger.Write("FWManager: Cant create rule for {0} port", config.Port);
                return;
            }

            logger.Write("FWManager: Firewall port's rule created!");
            rule.Name = DALREDORVSA_AGENT_PORT_NAME;
            rule.Port = config.Port;
            rule.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            rule.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
            try
            {
                fwManager.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(rule);
            }
            catch (Exception ex)
            {
                logger.Write("FWManager: Opening firewall port {0}. Operation failed. Reason: {1}", config.Port, ex.Message);
                throw new Exception(ex.Message);
            }
        }

        public bool ClosePort(int portNumber)
        {
            if (!IsFirewallEnabled)
            {
                logger.Write("FWManager: Closing firewall port {0}. Firewall disabled. Operation skipped", portNumber);
                return true;
            }

            if (!IsVistaOrSeven() && !IsPortOpened(portNumber))
            {                
                logger.Write("FWManager: Closing firewall port {0}. Port already closed. Operation skipped", portNumber);
                return true;
            }

            if (IsVistaOrSeven())
            {
                ClosePortVista7();
            }
            else
            {
                ClosePortXP(portNumber);
            }

            return true;
        }

        public void ClosePortXP(int portNumber)
        {
            INetFwProfile currentProfile = fwManager.LocalPolicy.CurrentProfile;

            INetFwOpenPorts ports = currentProfile.GloballyOpenPorts;
            try
            {
                ports.Remove(portNumber, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
            }
            catch (Exception ex)
            {
                logger.Write("FWManager: Closing firewall port {0}. Operation failed. Reason: {1}", portNumber, ex.Message);
                throw new Exception(ex.Message);
            }

            logger.Write("FWManager: Firewall port {0} closed.", portNumber);
           
        }

        public void ClosePortVista7()
        {
            Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (policyType == null)
            {
                return;
            }

            try
            {
                INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(policyType);

                policy.Rules.Remove(DALREDORVSA_AGENT_PORT_NAME);
            }
            catch
            {
                logger.Write("FWManager: Can't remove rule from firewall");
            }
        }

        public bool IsFirewallEnabled
        {
            get
            {
                bool res = false;
                if (IsFirewallInstalled)
                {
                    bool isVistaOrSeven = IsVistaOrSeven();

                    if (!isVistaOrSeven)
                    {
                        res = fwManager.LocalPolicy.CurrentProfile.FirewallEnabled;
                    }
                    else
                    {
                        INetFwPolicy2 policy = getCurrentPolicy();

                        NET_FW_PROFILE_TYPE2_ profiles = (NET_FW_PROFILE_TYPE2_)policy.CurrentProfileTypes;

                        // The firewall provides three profiles, we check all of them
                        foreach (NET_FW_PROFILE_TYPE2_ type in types)
                        {
                            // Check if the type of current profile matches any of the three types
                            if ((profiles & type) != 0)
                            {
                                res = policy.FirewallEnabled[type];
                                // If the firewall is disabled, no need to check further
                                if (!res)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                return res;
            }
        }

        public bool IsFirewallInstalled
        {
            get
            {
                if (fwManager != null && fwManager.LocalPolicy != null && fwManager.LocalPolicy.CurrentProfile != null) return true;
                return false;
            }
        }

        public bool IsVistaOrSeven()
        {
            OperatingSystem os = Environment.OSVersion;
            int windowsVersion = os.Version.Major;
            if (windowsVersion < 6)
            {
                return false;
            }
            return true;
        }

        private INetFwPolicy2 getCurrentPolicy()
        {
            Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");

            return (INetFwPolicy2)Activator.CreateInstance(policyType);
        }

        public void SetPortStateVista7(Boolean state)
        {

            INetFwPolicy2 policy = (INetFwPolicy2) Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

            if (policy == null)
            {
                return;
            }

            INetFwRules rules = policy.Rules;

            foreach (INetFwRule rule in rules)
            {
                if (rule.Name.Equals(DALREDORVSA_AGENT_PORT_NAME))
                {
                    if (rule.LocalPorts.Equals(config.Port.ToString()))
                    {
                        logger.Write("FWManager: Firewall rule for Dalredor VSA for View Server Agent port already exists");
                        return;
                    }
                }
            }

            Type ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule");

            INetFwRule firewallRule = Activator.CreateInstance(ruleType) as INetFwRule;

            if (firewallRule != null)
            {
                firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                firewallRule.Name = DALREDORVSA_AGENT_PORT_NAME;
                firewallRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                firewallRule.LocalPorts = config.Port.ToString();
                firewallRule.InterfaceTypes = "All";
                firewallRule.Enabled = state;

                policy.Rules.Add(firewallRule);
            }

        }

    }
}
