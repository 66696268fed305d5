namespace DalvaRia.Specs.Validation;

/// <summary>Settings of the section BBT_PreflightEnterprise.</summary>
public class BBT_PreflightEnterpriseOptions
{
    public bool AllowEveryMinuteScheduleWithoutThrottling { get; set; }
}
