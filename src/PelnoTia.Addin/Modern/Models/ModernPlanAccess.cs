/*
 * Deserializes a plan-access response and turns it into two localized labels: a longer status
 * sentence and a short badge. Both labels walk the same order of checks: failed lookup, founder
 * flag, inactive plan, a resolved commercial plan name, and then the access flags. The plan name
 * is pieced together from known properties and from extra keys kept in AdditionalData. It is then
 * normalized to one of a few canonical names and localized. JSON keys with no matching property
 * are kept so that other field names can still be read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelnoTia.Addin.Modern.Localization;

namespace PelnoTia.Addin.Modern.Models
{
    public class ModernPlanAccess
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("authenticated")]
        public bool Authenticated { get; set; }

        [JsonPropertyName("user_id")]
        public string UserId { get; set; }

        [JsonPropertyName("user_email")]
        public string UserEmail { get; set; }

        [JsonPropertyName("access_id")]
        public string AccessId { get; set; }

        [JsonPropertyName("plan_code")]
        public string PlanCode { get; set; }

        [JsonPropertyName("plan_label")]
        public string PlanLabel { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; }

        [JsonPropertyName("is_active")]
        public bool IsActive { get; set; }

        [JsonPropertyName("is_founder")]
        public bool IsFounder { get; set; }

        [JsonPropertyName("has_pro_access")]
        public bool HasProAccess { get; set; }

        [JsonPropertyName("has_addin_access")]
        public bool HasAddinAccess { get; set; }

        [JsonPropertyName("has_curadoria_access")]
        public bool HasCuradoriaAccess { get; set; }

        [JsonPropertyName("is_admin")]
        public bool IsAdmin { get; set; }

        [JsonPropertyName("is_dev")]
        public bool IsDev { get; set; }

        [JsonPropertyName("admin_role")]
        public string AdminRole { get; set; }

        [JsonPropertyName("current_period_start")]
        public string CurrentPeriodStart { get; set; }

        [JsonPropertyName("current_period_end")]
        public string CurrentPeriodEnd { get; set; }

        [JsonPropertyName("cancel_at_period_end")]
        public bool CancelAtPeriodEnd { get; set; }

        [JsonPropertyName("canceled_at")]
        public string CanceledAt { get; set; }

        [JsonPropertyName("ended_at")]
        public string EndedAt { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; }

        /// <summary>
        /// Receives every JSON key that has no matching property; GetAdditionalString reads
        /// alternative plan fields from here.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> AdditionalData { get; set; }

        /// <summary>
        /// With Success true, IsFounder wins even when IsActive is false. An inactive plan shows
        /// "free" only when all three access flags are false and "inactive" otherwise. An active
        /// plan with no resolvable name falls back to the flags: PRO access first, then any partial
        /// access.
        /// </summary>
        public string CommercialPlanStatusText
        {
            get
            {
                if (!Success)
                    return ModernLocalization.LibraryPlanNotVerifiedBadge;

                if (IsFounder)
                    return ModernLocalization.PlanFounderActive;

                if (!IsActive)
                {
                    if (!HasAnyAccess)
                        return ModernLocalization.PlanFree;

                    return ModernLocalization.PlanInactive;
                }

                var commercialPlanName = ResolveCommercialPlanName();
                if (!string.IsNullOrWhiteSpace(commercialPlanName))
                    return ModernLocalization.FormatText(ModernLocalization.PlanActiveFormat, LocalizeCommercialPlanName(commercialPlanName));

                if (HasProAccess)
                    return ModernLocalization.PlanProActive;

                if (HasAnyAccess)
                    return ModernLocalization.PlanPartialAccessActive;

                return ModernLocalization.PlanFree;
            }
        }

        /// <summary>
        /// Follows the same branch order as CommercialPlanStatusText but yields short badge labels;
        /// the PRO branch returns the literal "PRO" rather than a localized string.
        /// </summary>
        public string CommercialPlanBadgeText
        {
            get
            {
                if (!Success)
                    return ModernLocalization.LibraryPlanNotVerifiedBadge;

                if (IsFounder)
                    return ModernLocalization.PlanFounder;

                if (!IsActive)
                {
                    if (!HasAnyAccess)
                        return ModernLocalization.PlanFree;

                    return ModernLocalization.PlanInactive;
                }

                var commercialPlanName = ResolveCommercialPlanName();
                if (!string.IsNullOrWhiteSpace(commercialPlanName))
                    return LocalizeCommercialPlanName(commercialPlanName);

                if (HasProAccess)
                    return "PRO";

                if (HasAnyAccess)
                    return ModernLocalization.PlanPartialAccess;

                return ModernLocalization.PlanFree;
            }
        }

        /// <summary>
        /// True when any one of the three access flags is set; it separates "free" from "inactive"
        /// and from "partial access".
        /// </summary>
        private bool HasAnyAccess
        {
            get { return HasProAccess || HasAddinAccess || HasCuradoriaAccess; }
        }

        /// <summary>
        /// Takes the first non-blank name candidate and the first non-blank code candidate, then
        /// lets the name inferred from the code win unless the name already normalized to Fundador,
        /// PRO Mensal or PRO Anual. For example, label "Premium" with code "price_monthly" gives
        /// "PRO Mensal". Label "Pro" with code "plan_year" gives "PRO Anual", because plain "PRO"
        /// is not protected. Label "Plano Anual" with code "price_monthly" keeps "PRO Anual".
        /// </summary>
        private string ResolveCommercialPlanName()
        {
            var rawName = FirstNonEmpty(
                PlanLabel,
                GetAdditionalString("plan_name"),
                GetAdditionalString("plan_type"),
                GetAdditionalString("name"));

            var rawCode = FirstNonEmpty(
                PlanCode,
                GetAdditionalString("price_id"),
                GetAdditionalString("stripe_price_id"),
                GetAdditionalString("product_id"));

            var normalizedName = NormalizePlanName(rawName);
            var inferredFromCode = InferPlanNameFromCode(rawCode);

            if (!string.IsNullOrWhiteSpace(inferredFromCode) &&
                !string.Equals(normalizedName, "Fundador", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalizedName, "PRO Mensal", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalizedName, "PRO Anual", StringComparison.OrdinalIgnoreCase))
            {
                return inferredFromCode;
            }

            // Returns null when both are null, which sends the callers on to the access-flag
            // checks.
            return normalizedName ?? inferredFromCode;
        }

        /// <summary>
        /// Returns a string property directly. For an object, it returns the first string found
        /// among a fixed list of inner names. Numbers, arrays, missing keys and a null dictionary
        /// yield null.
        /// </summary>
        private string GetAdditionalString(string propertyName)
        {
            if (AdditionalData == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            if (!AdditionalData.TryGetValue(propertyName, out var element))
                return null;

            if (element.ValueKind == JsonValueKind.String)
                return element.GetString();

            if (element.ValueKind == JsonValueKind.Object)
            {
                // The order of this list decides which inner field wins when an object carries
                // several of them.
                foreach (var innerName in new[] { "name", "label", "type", "plan_name", "plan_type", "price_id" })
                {
                    if (element.TryGetProperty(innerName, out var innerElement) && innerElement.ValueKind == JsonValueKind.String)
                        return innerElement.GetString();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, so a blank PlanLabel
        /// falls through to the extra keys.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
                return null;

            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return null;
        }

        /// <summary>
        /// Exact free-plan words map to null, so a free plan has no commercial name and the access
        /// flags decide the label. The keyword checks run in a fixed order: "Founder Monthly"
        /// becomes "Fundador" because founder is tested first. A name with no keyword is returned
        /// trimmed, as it was given.
        /// </summary>
        private static string NormalizePlanName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var trimmed = value.Trim();
            var normalized = trimmed.ToLowerInvariant();

            if (normalized == "free" || normalized == "gratis" || normalized == "grátis")
                return null;

            if (normalized.Contains("fundador") || normalized.Contains("founder"))
                return "Fundador";

            if (normalized.Contains("mensal") || normalized.Contains("monthly") || normalized.Contains("month"))
                return "PRO Mensal";

            if (normalized.Contains("anual") || normalized.Contains("annual") || normalized.Contains("year"))
                return "PRO Anual";

            // Any remaining text that contains "pro" collapses to the single canonical "PRO".
            if (normalized.Contains("pro"))
                return "PRO";

            return trimmed;
        }

        /// <summary>
        /// Uses the same keyword order as NormalizePlanName but returns null instead of the raw
        /// text when nothing matches, so an opaque code never replaces a label.
        /// </summary>
        private static string InferPlanNameFromCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var normalized = value.Trim().ToLowerInvariant();

            if (normalized.Contains("founder") || normalized.Contains("fundador"))
                return "Fundador";

            if (normalized.Contains("mensal") || normalized.Contains("monthly") || normalized.Contains("month"))
                return "PRO Mensal";

            if (normalized.Contains("anual") || normalized.Contains("annual") || normalized.Contains("year"))
                return "PRO Anual";

            if (normalized.Contains("pro"))
                return "PRO";

            return null;
        }

        /// <summary>
        /// Only the three canonical names are translated; "PRO" and free-form names pass through
        /// unchanged.
        /// </summary>
        private static string LocalizeCommercialPlanName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            if (string.Equals(value, "Fundador", StringComparison.OrdinalIgnoreCase))
                return ModernLocalization.PlanFounder;

            if (string.Equals(value, "PRO Mensal", StringComparison.OrdinalIgnoreCase))
                return ModernLocalization.PlanProMonthly;

            if (string.Equals(value, "PRO Anual", StringComparison.OrdinalIgnoreCase))
                return ModernLocalization.PlanProAnnual;

            return value;
        }
    }
}
