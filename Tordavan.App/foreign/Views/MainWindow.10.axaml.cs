using Tordavan.Modules;
using Tordavan.Modules.ClickTracking;
using Tordavan.Modules.EmailAnalytics;
