/*
 * Declares a feature gated by a minimum license type, with checks that either throw or return a
 * bool, limitation messages localized by the default or a given localizer factory, and a list of
 * extra temporary checks.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Localization;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.Limitations;

public interface ILimitedFeature
{
    StudioLicenseType MinAcceptableLicenseType { get; }

    ILocalizableString LimitationWarningMessage { get; }

    void ThrowIfNotAccessible();
    void ThrowIfNotAccessible(IStringLocalizerFactory stringLocalizerFactory);

    bool HasAccess();

    string GetLimitationMessage();
    string GetLimitationMessage(IStringLocalizerFactory stringLocalizerFactory);

    void SetMinAcceptableLicenseTypeToOneUp();

    List<Action> TemporaryAdditionalChecks { get; }

}
