/*
 * Ensures Windows Firewall admits inbound TCP traffic to this executable on ports 17890-17910.
 * EnsureInboundAllowed resolves the process path and scans existing rules through the HNetCfg COM
 * policy. If none match, it adds a rule through COM, falling back to an elevated netsh call. A
 * static flag stops later calls after success, while failure leaves it unset so the next call
 * retries.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CalmeFen.Share;

internal static class LanFirewallAccess
{
    /// <summary>
    /// Serves as both rule name and grouping; HasInboundAllow accepts any enabled inbound allow
    /// rule with this name, whatever its program or ports.
    /// </summary>
    private const string RuleName = "XS Board LAN";

    /// <summary>
    /// Set only after a matching rule is found or one is added, and never reset.
    /// </summary>
    private static bool _alreadyAllowed;

    internal static void EnsureInboundAllowed()
    {
        if (_alreadyAllowed)
        {
            return;
        }

        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return;
        }

        // Normalized the same way as rule paths in HasInboundAllow so the two compare equal.
        exePath = Path.GetFullPath(exePath);

        try
        {
            if (HasInboundAllow(exePath))
            {
                _alreadyAllowed = true;
                return;
            }

            // The COM add usually needs administrator rights; when it fails, the netsh fallback
            // requests elevation instead.
            if (TryAddRule(exePath) || TryAddRuleElevated(exePath))
            {
                _alreadyAllowed = true;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("LanFirewallAccess.EnsureInboundAllowed", ex);
        }
    }

    private static bool HasInboundAllow(string exePath)
    {
        try
        {
            Type? policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (policyType == null)
            {
                return false;
            }

            dynamic policy = Activator.CreateInstance(policyType)!;
            foreach (dynamic rule in policy.Rules)
            {
                if (rule.Enabled != true)
                {
                    continue;
                }

                // In the firewall COM API, direction 1 is inbound and action 1 is allow.
                if ((int)rule.Direction != 1 || (int)rule.Action != 1)
                {
                    continue;
                }

                if (string.Equals(rule.Name as string, RuleName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                string? app = rule.ApplicationName as string;
                if (string.IsNullOrWhiteSpace(app))
                {
                    continue;
                }

                try
                {
                    // Rule paths may hold variables such as %ProgramFiles%\App\app.exe, so they
                    // are expanded and made absolute before the case-insensitive match.
                    string candidate = Path.GetFullPath(Environment.ExpandEnvironmentVariables(app));
                    if (string.Equals(candidate, exePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // ignore malformed paths
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("LanFirewallAccess.HasInboundAllow", ex);
        }

        return false;
    }

    private static bool TryAddRule(string exePath)
    {
        try
        {
            Type? policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            Type? ruleType = Type.GetTypeFromProgID("HNetCfg.FwRule");
            if (policyType == null || ruleType == null)
            {
                return false;
            }

            dynamic rule = Activator.CreateInstance(ruleType)!;
            rule.Name = RuleName;
            rule.Description = "LAN QR upload/share";
            rule.ApplicationName = exePath;
            // Protocol 6 is TCP, the range covers 21 ports, and int.MaxValue for Profiles selects
            // every firewall profile.
            rule.Protocol = 6;
            rule.LocalPorts = "17890-17910";
            rule.Direction = 1;
            rule.Action = 1;
            rule.Enabled = true;
            rule.Profiles = int.MaxValue;
            rule.Grouping = RuleName;

            dynamic policy = Activator.CreateInstance(policyType)!;
            // Without administrator rights this add throws, and the method reports false.
            policy.Rules.Add(rule);
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("LanFirewallAccess.TryAddRule", ex);
            return false;
        }
    }

    private static bool TryAddRuleElevated(string exePath)
    {
        try
        {
            // Repeats the COM rule's name, program, protocol, ports and profiles as netsh
            // arguments, quoting the path so spaces survive.
            string args =
                $"advfirewall firewall add rule name=\"{RuleName}\" " +
                $"dir=in action=allow program=\"{exePath}\" protocol=TCP " +
                "localport=17890-17910 " +
                "enable=yes profile=any";

            // The runas verb needs shell execution and prompts for elevation; a declined prompt
            // makes Process.Start throw, which returns false.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = "netsh.exe",
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using Process? process = Process.Start(info);
            if (process == null)
            {
                return false;
            }

            // Waits for netsh so its exit code, zero on success, decides whether the flag gets
            // set.
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("LanFirewallAccess.TryAddRuleElevated", ex);
            return false;
        }
    }
}
