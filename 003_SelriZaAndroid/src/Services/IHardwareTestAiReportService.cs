/*
 * Builds report output from a HardwareTestReport: either a full AI report result, or the
 * technician or customer text on its own.
 */
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public interface IHardwareTestAiReportService
{
    HardwareTestAiReportResult BuildReport(HardwareTestAiReportRequest request);
    string BuildTechnicianReport(HardwareTestReport report);
    string BuildCustomerReport(HardwareTestReport report);
}
