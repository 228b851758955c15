/*
 * Holds named string values, grouped into modules, advertisement providers, social providers and
 * per-provider settings. Every value is a public static readonly field, so any caller reads it
 * through the class instead of repeating the literal.
 */
using System;
using UnityEngine;


using Beebyte.Obfuscator;


/// <summary>
/// The class has no instance members, so nothing in it depends on creating an instance.
/// </summary>
public class Constants 
{
	#region Constant string
	/// <summary>
	/// These are static readonly rather than const, so they are read at run time and never copied
	/// into the assemblies that refer to them.
	/// </summary>
	public static readonly String kModule = "Module";
	public static readonly String kModuleManager = "ModuleManager";
	public static readonly String kModuleActiveUser = "ActiveUser";
	public static readonly String kModuleInAppPurchase = "InAppPurchase";
	public static readonly String kModuleSocial = "Social";
	public static readonly String kModulePush = "Push";
	// CPI Advertisement
	public static readonly String kModuleCpi = "Cpi";
	/// <summary>
	/// The value is the bare name, without a "Cpi" prefix, even though the field groups it under
	/// the Cpi module.
	/// </summary>
	public static readonly String kModuleCpiOfferwall = "Offerwall";
	public static readonly String kModuleCpiNewsbanner2 = "Newsbanner2";
	public static readonly String kModuleCpiMercury = "Mercury";
	
	public static readonly String kModuleSpider = "Spider";
	// AD Billboard
	public static readonly String kModuleAdMopub = "Mopub";
	public static readonly String kModuleAdTapjoy = "Tapjoy";
	public static readonly String kModuleAdChartboost = "Chartboost";

	// Social
	public static readonly String kSocialHub = "GalraRexHub";
	public static readonly String kSocialKakao = "Kakao";
	public static readonly String kSocialLine = "Line";
	public static readonly String kSocialBand = "Band";
	public static readonly String kSocialFacebook = "Facebook";
	/// <summary>
	/// The value contains a plus sign, so any exact string comparison must include it.
	/// </summary>
	public static readonly String kSocialGooglePlus = "Google+";
	public static readonly String kSocialTwitter = "Twitter";
	public static readonly String kSocialSinaWeibo = "SinaWeibo";

	// MOPUB
	public static readonly String kAdMopubApp = "MopubAppId";
	/// <summary>
	/// Each setting value here starts with its provider's name, which keeps it distinct from the
	/// module value "Mopub" above.
	/// </summary>
	public static readonly String kAdMopubSecret = "MopubAppSecret";
	public static readonly String kAdMopubSmall = "MopubSmallId";
	public static readonly String kAdMopubMedium = "MopubMediumId";
	public static readonly String kAdMopubLarge = "MopubLargeId";
	public static readonly String kAdMopubFull = "MopubFullId";
	public static readonly String kAdMopubTracking = "MopubTrackingId";
	// TAPJOY
	public static readonly String kAdTapjoyApp = "TapjoyAppId";
	public static readonly String kAdTapjoySecret = "TapjoySecretKey";
	public static readonly String kAdTapjoyCurrency = "TapjoyCurrencyId";
	// CHARTBOOST
	public static readonly String kAdChartboostApp = "ChartboostAppId";
	/// <summary>
	/// No provider group here defines the same value twice.
	/// </summary>
	public static readonly String kAdChartboostSignature = "ChartboostSignature";
	#endregion
}
