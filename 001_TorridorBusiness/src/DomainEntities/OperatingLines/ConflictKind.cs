namespace Torridor.Business.DomainEntities.OperatingLines
{
    // Why a run produced competing candidates. None = the placement was determined.
    //   BestSharedLine          the top two tie on operating-line rank but disagree on sector.
    //   TopOfEachAmbiguous      a feature reaches two lines, neither of which outranks the other,
    //                           and which one wins is decided feature by feature.
    //   ResolvedToUnrelated     no candidate reaches the whole group; the unclaimed remainder
    //                           (MissPct) is the figure the modifications hand is aimed at.
    public enum ConflictKind
    {
        /// <summary>
        /// None is 0, so a default value reads as a determined placement.
        /// </summary>
        None = 0,
        BestSharedLine = 1,
        TopOfEachAmbiguous = 2,
        ResolvedToUnrelated = 3
    }
}
