using Xunit;

// SetupInfo.Current, SettingService.Instance and AnalysisData are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
