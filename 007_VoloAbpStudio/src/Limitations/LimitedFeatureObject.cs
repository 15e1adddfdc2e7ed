/*
 * Base class for features gated by the Studio licence tier. HasAccess compares the feature's
 * minimum tier with StudioModelHandler.LicenseType and gives old customers a second chance through
 * a separate tier. It then applies the handler's disabled-feature list. The ThrowIfNotAccessible
 * overloads turn a denial into AbpAuthorizationException, and on success they run the queued
 * one-off checks and then clear them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Localization;
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.Limitations;

public class LimitedFeatureObject : ILimitedFeature
{
    public StudioLicenseType MinAcceptableLicenseType { get; protected set; }
    public StudioLicenseType? SupportOldOrganizationLicenseType { get; protected set; }
    public ILocalizableString LimitationWarningMessage { get; protected set; }
    /// <summary>
    /// Queued actions run only on a successful ThrowIfNotAccessible call and are then cleared. A
    /// denied call leaves them queued.
    /// </summary>
    public List<Action> TemporaryAdditionalChecks { get; } = new List<Action>();
    protected virtual string DefaultAuthorizationInfoMessage =>
        $"This option is available for {MinAcceptableLicenseType} license type and higher.";
    
    protected LimitedFeatureObject()
    {
    }

    protected LimitedFeatureObject(StudioLicenseType minAcceptableLicenseType)
    {
        MinAcceptableLicenseType = minAcceptableLicenseType;
    }
    /// <summary>
    /// A call passing only a tier binds to the one-parameter constructor, which leaves the other
    /// two properties unset. A null warning message makes the localizing members fall back to
    /// DefaultAuthorizationInfoMessage.
    /// </summary>
    protected LimitedFeatureObject(
        StudioLicenseType minAcceptableLicenseType = StudioLicenseType.CommunityEdition, 
        StudioLicenseType? supportOldOrganizationLicenseType = null,
        ILocalizableString? limitationWarningMessage = null)
        : this(minAcceptableLicenseType)
    {
        SupportOldOrganizationLicenseType = supportOldOrganizationLicenseType;
        LimitationWarningMessage = limitationWarningMessage;
    }
    
    public virtual bool HasAccess()
    {
        var hasAccess = MinAcceptableLicenseType <= StudioModelHandler.LicenseType;
        
        // The old-customer tier can only widen access, because it is consulted only after the
        // normal check fails. For example, with a Business minimum and a Personal old-organization
        // tier, an old Personal customer fails the first check and then passes Personal <=
        // Personal.
        if (!hasAccess && StudioModelHandler.IsOldCustomer())
        {
            if (this.SupportOldOrganizationLicenseType != null)
            {
                hasAccess = SupportOldOrganizationLicenseType <= StudioModelHandler.LicenseType;
            }
        }
        if (!hasAccess) return hasAccess;
       
        // The disabled list can still deny access after the tier checks have passed.
        var disabled = StudioModelHandler.IsDisabledAccess(this);
        
        return !disabled;
    }
    
    public virtual void ThrowIfNotAccessible()
    {
        if (!HasAccess())
        {
            throw new AbpAuthorizationException(message:DefaultAuthorizationInfoMessage);
        }
        else
        {
            try
            {
                // If a check throws, the remaining checks are skipped, but finally still clears
                // the list. The exception propagates and the skipped checks are dropped.
                TemporaryAdditionalChecks.ForEach(check => check());
            }
            finally
            {
                TemporaryAdditionalChecks.Clear();
            }
        }
    }
    
    public virtual void ThrowIfNotAccessible(IStringLocalizerFactory stringLocalizerFactory)
    {
        if (!HasAccess())
        {
            if (LimitationWarningMessage is not null)
            {
                throw new AbpAuthorizationException(message: LimitationWarningMessage.Localize(stringLocalizerFactory));
            }
            else
            {
                throw new AbpAuthorizationException(message: DefaultAuthorizationInfoMessage);
            }
        }
        else
        {
            try
            {
                TemporaryAdditionalChecks.ForEach(check => check());
            }
            finally
            {
                TemporaryAdditionalChecks.Clear();
            }
        }
    }

    public string GetLimitationMessage()
    {
        return DefaultAuthorizationInfoMessage;
    }
    
    public string GetLimitationMessage(IStringLocalizerFactory stringLocalizerFactory)
    {
        // Mirrors the localizing ThrowIfNotAccessible: it returns the custom localized warning
        // when one is set, otherwise the default message.
        return LimitationWarningMessage?.Localize(stringLocalizerFactory) ?? DefaultAuthorizationInfoMessage;
    }

    /// <summary>
    /// Raises the minimum tier by one step. CommunityEdition, Personal and Trial all jump straight
    /// to Team, Enterprise stays as it is, and any other enum value throws.
    /// </summary>
    public void SetMinAcceptableLicenseTypeToOneUp()
    {
        switch (MinAcceptableLicenseType)
        {
            case StudioLicenseType.CommunityEdition:
            case StudioLicenseType.Personal:
            case StudioLicenseType.Trial:
                MinAcceptableLicenseType = StudioLicenseType.Team;
                break;
            case StudioLicenseType.Team:
                MinAcceptableLicenseType = StudioLicenseType.Business;
                break;
            case StudioLicenseType.Business:
                MinAcceptableLicenseType = StudioLicenseType.Enterprise;
                break;
            case StudioLicenseType.Enterprise:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
