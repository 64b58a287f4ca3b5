using Torridor.Business.Services;
using Torridor.Business.DomainEntities.Facilities;
using static Torridor.Business.DomainEntities.Facilities.FeatureFace;

namespace Torridor.Business.Analysis
{
    public static class FaceApplicability
    {
        /// <summary>
        /// Calculation view of one feature's faces: which of them run and what they compute.
        /// So defaults — one per criteria present, placed by the plugin's logic not read from the layout.
        /// So customs — the drawn faces, wherever they are.
        /// Visibility (the eye) is not read here: it isolates a face on the picture, it does not switch
        /// its own calculation — a hidden custom, like a default face or a face without shape, keeps its
        /// last result.
        /// </summary>
        public static HashSet<Guid> ActiveFaceIds(IEnumerable<FaceRuleInput> facesOfOneFeature,
            Func<string, bool> perimeterScheme)
        {
            // Null input is treated as no faces, so a missing collection yields an empty set
            // rather than throwing.
            var faces = (facesOfOneFeature ?? Enumerable.Empty<FaceRuleInput>()).ToList();
            // Only customs that would run on their own state can replace a default; a custom
            // without shape or explicitly excluded leaves the default active.
            var customs = faces.Where(f => f.FaceType != FacilityFaceType.Default && IsActiveByOwnState(f)).ToList();

            var active = new HashSet<Guid>();

            foreach (var face in faces)
            {
                // A face without shape never runs. An explicit Included value wins over the
                // overlay rule; only when it is null does a default fall to a replacing custom,
                // while a custom stays active.
                var isActive = face.HasShape && (face.Included.HasValue
                    ? face.Included.Value
                    : face.FaceType != FacilityFaceType.Default
                        || !customs.Any(c => Replaces(c, face, IsPerimeter(perimeterScheme, face.Criteria))));

                if (isActive)
                {
                    active.Add(face.Id);
                }
            }

            return active;
        }

        /// <summary>
        /// The overlay rule, given that both share criteria and side: a custom perimeter face always
        /// replaces the default, a custom segment face only outside the perimeter scheme.
        /// A default face never replaces.
        /// </summary>
        public static bool Replaces(FaceRuleInput custom, FaceRuleInput defaultFace, bool isPerimeterScheme)
        {
            // The rule is one-directional: the first argument must be a custom and the second a
            // default, otherwise nothing is replaced.
            if (custom == null || defaultFace == null
                || custom.FaceType == FacilityFaceType.Default || defaultFace.FaceType != FacilityFaceType.Default)
            {
                return false;
            }

            // A custom with no criteria or no side matches nothing, so two faces both lacking a
            // side never replace each other.
            if (string.IsNullOrEmpty(custom.Criteria) || custom.Criteria != defaultFace.Criteria
                || custom.Segment == null || custom.Segment != defaultFace.Segment)
            {
                return false;
            }

            // Any face type other than the two custom kinds never replaces.
            return custom.FaceType switch
            {
                FacilityFaceType.CustomSegment => !isPerimeterScheme,
                FacilityFaceType.CustomPerimeter => true,
                _ => false
            };
        }

        /// <summary>
        /// The sides of the criteria for which no active face is left: neither a default nor a custom
        /// that would replace it. Empty when there is no scheme to take the enumeration from
        /// (user criteria, no well-known one).
        /// </summary>
        public static IReadOnlyList<int> UncoveredSides(IEnumerable<FaceRuleInput> facesOfOneFeature,
            string criteria, SideScheme scheme)
        {
            // Without a scheme there is no list of sides to check, so nothing is reported.
            if (scheme == null || string.IsNullOrEmpty(criteria))
            {
                return Array.Empty<int>();
            }

            var faces = (facesOfOneFeature ?? Enumerable.Empty<FaceRuleInput>()).ToList();
            // The perimeter flag applies only to this criteria; faces of other criteria are
            // evaluated as non-perimeter, which cannot affect the sides counted below.
            var active = ActiveFaceIds(faces, faceCriteria => faceCriteria == criteria && scheme.IsPerimeter);
            var criteriaFaces = faces.Where(f => f.Criteria == criteria).ToList();

            var uncovered = new List<int>();

            foreach (var side in scheme.SideIds)
            {
                var sideDefaults = criteriaFaces
                    .Where(f => f.FaceType == FacilityFaceType.Default && f.Segment == side)
                    .ToList();
                var sideCustoms = criteriaFaces
                    .Where(f => f.FaceType != FacilityFaceType.Default && f.Segment == side
                        && active.Contains(f.Id))
                    .ToList();

                var defaultPresent = sideDefaults.Any(d => active.Contains(d.Id));
                var coveredByCustom = sideCustoms.Any(c => Replaces(c,
                    new FaceRuleInput(Guid.Empty, FacilityFaceType.Default, criteria, side, null, false),
                    scheme.IsPerimeter));

                var covered = defaultPresent || coveredByCustom;

                // In the perimeter scheme a segment face does not replace the default; a side whose
                // default has no shape but which carries an active segment face is not reported.
                if (!covered && scheme.IsPerimeter && sideDefaults.Any(d => !d.HasShape)
                    && sideCustoms.Any(c => c.FaceType == FacilityFaceType.CustomSegment))
                {
                    continue;
                }

                if (!covered)
                {
                    uncovered.Add(side);
                }
            }

            return uncovered;
        }

        /// Entity overloads — the domain graph converted into the pure view above.
        public static HashSet<Guid> ActiveFaceIds(IEnumerable<FeatureFace> faces,
            IEnumerable<FeatureCat> cats, ICriteriaDictionary dictionary)
        {
            return ActiveFaceIds((faces ?? Enumerable.Empty<FeatureFace>()).Select(FaceRuleInput.From),
                PerimeterSchemeFor(cats, dictionary));
        }

        /// <summary>
        /// The side scheme fixed by the category the feature is drawn with: its well-known criteria
        /// enumerates it. No scheme — no criteria in the dictionary, a user criteria, a feature drawn
        /// without a category.
        /// </summary>
        public static SideScheme? SchemeFor(IEnumerable<FeatureCat> cats, string criteria,
            ICriteriaDictionary? dictionary)
        {
            if (dictionary == null || string.IsNullOrEmpty(criteria))
            {
                return null;
            }

            // When several categories share the criteria, the one with the lowest Index decides;
            // blank category names are skipped.
            var catType = (cats ?? Enumerable.Empty<FeatureCat>())
                .Where(c => c.Criteria == criteria && !string.IsNullOrWhiteSpace(c.Cat))
                .OrderBy(c => c.Index)
                .Select(c => c.Cat)
                .FirstOrDefault();

            // A null result means no well-known scheme; callers treat that differently from a
            // scheme with no sides.
            return catType == null ? null : dictionary.SideScheme(criteria, catType);
        }

        /// <summary>
        /// The perimeter scheme by criteria — fixed by the category its faces are drawn with. A feature
        /// without a category (not drawn yet, user criteria) gets the general perimeter behavior.
        /// </summary>
        public static Func<string, bool> PerimeterSchemeFor(IEnumerable<FeatureCat> cats, ICriteriaDictionary? dictionary)
        {
            var catList = (cats ?? Enumerable.Empty<FeatureCat>()).ToList();
            // The category list is copied once so the returned function does not re-enumerate the
            // caller's sequence. A criteria without a scheme counts as perimeter, so its segment
            // customs do not replace defaults.
            return criteria => SchemeFor(catList, criteria, dictionary)?.IsPerimeter ?? true;
        }

        // ------------------------------------------------------------------
        // Validation the face editor (Layout) runs before sending: a face
        // with no shape is always allowed — it is just not sent — so only a
        // shape needs a side, and the side the analysis knows, whenever the
        // criteria has a well-known scheme.
        // ------------------------------------------------------------------

        public enum SideCheck
        {
            Ok,
            /// <summary>
            /// Returned when there is no scheme to check against; CanSend still lets it through.
            /// </summary>
            Unchecked,
            NoSide,
            OutOfScheme
        }

        /// <remarks>
        /// No side at all is <see cref="SideCheck.NoSide"/>; a side unknown to the scheme fixed by the
        /// category is <see cref="SideCheck.OutOfScheme"/>: the shape stays, unsent, until the side is
        /// fixed. No scheme (user criteria, not known yet) is <see cref="SideCheck.Unchecked"/>:
        /// there is no scheme to check against, and it is nothing to stop the send with.
        /// </remarks>
        public static SideCheck CheckSide(int? segment, SideScheme? scheme)
        {
            // The missing-side check comes first, so a face without a side is NoSide even when no
            // scheme exists and is never sent.
            if (segment == null)
            {
                return SideCheck.NoSide;
            }

            if (scheme == null)
            {
                return SideCheck.Unchecked;
            }

            return scheme.HasSide(segment) ? SideCheck.Ok : SideCheck.OutOfScheme;
        }

        public static bool CanSend(SideCheck check)
        {
            // NoSide and OutOfScheme block sending; the face keeps its shape until the side is
            // fixed.
            return check == SideCheck.Ok || check == SideCheck.Unchecked;
        }

        /// <remarks>Which faces of the layout will be sent for calculation — and which do not.</remarks>
        public static HashSet<Guid> AnalyzableFaceIds(IEnumerable<FeatureFace> faces, IEnumerable<FeatureCat> cats,
            ICriteriaDictionary dictionary)
        {
            var allFaces = (faces ?? Enumerable.Empty<FeatureFace>()).ToList();
            var catList = (cats ?? Enumerable.Empty<FeatureCat>()).ToList();
            var active = ActiveFaceIds(allFaces, catList, dictionary);

            // A face must both be active by the overlay rule and pass the side check against its
            // own criteria's scheme to be sent.
            return allFaces.Where(f => active.Contains(f.Id)
                && CanSend(CheckSide(f.Segment, SchemeFor(catList, f.Criteria, dictionary)))).Select(f => f.Id).ToHashSet();
        }

        private static bool IsActiveByOwnState(FaceRuleInput face)
        {
            // A null Included counts as included.
            return face.HasShape && (face.Included ?? true);
        }

        private static bool IsPerimeter(Func<string, bool> perimeterScheme, string criteria)
        {
            // A null scheme function or empty criteria is read as not perimeter, which lets
            // segment customs replace defaults.
            return !string.IsNullOrEmpty(criteria) && perimeterScheme != null && perimeterScheme(criteria);
        }
    }
}
