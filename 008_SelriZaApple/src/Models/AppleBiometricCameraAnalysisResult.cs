/*
 * Holds the per-component status strings, the evidence lines and the warnings from one biometric
 * and camera check. Every status starts at the same default marker, so any component that is never
 * evaluated keeps that marker.
 */
using System.Collections.Generic;

namespace SelriZa.Apple.Models;

public class AppleBiometricCameraAnalysisResult
{
    public string FaceIdStatus { get; set; } = "Kisitli / Okunamadi";
    public string TrueDepthStatus { get; set; } = "Kisitli / Okunamadi";
    public string TouchIdStatus { get; set; } = "Kisitli / Okunamadi";
    public string FrontCameraStatus { get; set; } = "Kisitli / Okunamadi";
    public string RearCameraStatus { get; set; } = "Kisitli / Okunamadi";
    public string BiometricOverallStatus { get; set; } = "Kisitli / Okunamadi";
    public string CameraOverallStatus { get; set; } = "Kisitli / Okunamadi";
    /// <summary>
    /// Starts empty, never null, so callers can append lines without a null check.
    /// </summary>
    public List<string> EvidenceLines { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public string Summary { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}
