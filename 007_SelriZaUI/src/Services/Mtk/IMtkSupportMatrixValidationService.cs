using SelriZa.UI.Models.Mtk;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkSupportMatrixValidationService, the program's implementation.</summary>
public interface IMtkSupportMatrixValidationService
{
    MtkValidationResult ValidateProfiles(IEnumerable<MtkSupportProfile> profiles);
    MtkValidationResult ValidateEngineProfiles(IEnumerable<MtkEngineProfile> profiles, IEnumerable<MtkSupportProfile> supportProfiles);
}
