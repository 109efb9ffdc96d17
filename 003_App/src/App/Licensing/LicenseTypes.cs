// The licence, feature and policy types as 003 names them, each the 001 DeviceDiscovery type that holds it.
global using ActivationResult = DeviceDiscovery.LicenseResult;
global using DataRootFilter = DeviceDiscovery.FeatureSettings;
global using DeviceInfo = DeviceDiscovery.FeatureEntry;
global using DeviceRegistry = DeviceDiscovery.FeatureCatalog;
global using FeatureTile = DeviceDiscovery.FeatureRow;
global using InfoRow = DeviceDiscovery.LicenseRow;
global using LicenseFormatter = DeviceDiscovery.LicenseFormatter;
global using LicenseInfo = DeviceDiscovery.LicenseStanding;
global using LicenseKeeper = DeviceDiscovery.LicenseService;
global using LicensePlan = DeviceDiscovery.LicenseStanding;
