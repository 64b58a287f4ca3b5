using Torridor.Business.DomainEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using static Torridor.Business.DTO.Bulk.UserSearchParameters;

namespace Torridor.Business.DTO.Bulk
{
    /// <summary>
    /// One page of results plus the totals needed to build page navigation.
    /// </summary>
    public class SearchResult<T>
    {
        public int TotalCount { get; set; }
        public int PageCount { get; set; }
        public int PageIndex { get; set; }
        public List<T> Items { get; set; }

        #region Navigation Parameters

        /// <summary>
        /// Handy reference to whether there is a previous page of data available.
        /// </summary>
        public bool HasPreviousPage
        {
            get
            {
                // Page 0 is the first page, so any later index has a page before it.
                return (PageIndex > 0);
            }
        }
        /// <summary>
        /// Handy reference to whether there is another page of data available.
        /// </summary>
        public bool HasNextPage
        {
            get
            {
                // PageIndex is zero-based, so the last page is PageCount - 1; with zero pages this
                // is false at index 0.
                return (PageIndex < PageCount - 1);
            }
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Public constructor that generates a "result" that is the entire collection in one page.
        /// </summary>
        /// <param name="PageData"></param>
        public SearchResult(IEnumerable<T> PageData)
        {
            // The sequence is enumerated again below for its count, so it should be safe to read
            // more than once.
            this.Items = PageData.ToList();
            this.PageIndex = 0;
            this.TotalCount = PageData.Count();
            this.PageCount = this.TotalCount > 0 ? 1 : 0;
        }

        /// <summary>
        /// Primary constructor. Takes a batch of data, the total number of items available, the page number
        /// and the maximum size of a page
        /// </summary>
        /// <param name="PageData">Data for the current page being retrieved</param>
        /// <param name="ItemCount">Total count of data items avaialble</param>
        /// <param name="PageIndex">What page of data are we retrieving</param>
        /// <param name="PageSize">How many items are on a page, max.</param>
        public SearchResult(List<T> PageData, int ItemCount, int PageIndex, int PageSize)
        {
            // Items are kept as given; the caller supplies a list already cut to this page.
            this.Items = PageData;
            this.TotalCount = ItemCount;
            this.PageIndex = PageIndex;
            // Rounds up so a partial last page still counts, e.g. 45 items at 20 per page gives 3
            // pages.
            this.PageCount = (int)Math.Ceiling(ItemCount / (double)PageSize);
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Given a base query and page parameters, generates a page of data synchronously.
        /// </summary>
        /// <param name="source">Base query that will be used to pull the data items</param>
        /// <param name="pageIndex">What page of data are we retrieving</param>
        /// <param name="pageSize">How many items are on a page, max.</param>
        /// <returns>Published Page of Data as an Array.</returns>
        public static T[] GetPage(IQueryable<T> source, int? pageIndex, int? pageSize)
        {
            // Paging applies only when both index and size are given; otherwise the whole query is
            // returned.
            if (pageIndex.HasValue && pageSize.HasValue)
            {
                int itemCount = source.Count();
                // Zero-based index, e.g. page 2 at 20 per page skips 40 items and takes the next
                // 20.
                return source.Skip(pageIndex.Value * pageSize.Value)
                    .Take(pageSize.Value).ToArray();
            }
            else
                return source.ToArray();
        }

        /// <summary>
        /// Given a base query and page parameters, generates a page of data asynchronously.
        /// </summary>
        /// <param name="source">Base query that will be used to pull the data items</param>
        /// <param name="pageIndex">What page of data are we retrieving</param>
        /// <param name="pageSize">How many items are on a page, max.</param>
        /// <returns>Task generating a Page of Data as an Array.</returns>
        public static Task<T[]> GetPageAsync(IQueryable<T> source, int? pageIndex, int? pageSize)
        {
            // Runs the query synchronously and wraps the finished array in a completed task.
            if (pageIndex.HasValue && pageSize.HasValue)
            {
                int itemCount = source.Count();
                return Task.FromResult(source.Skip(pageIndex.Value * pageSize.Value)
                    .Take(pageSize.Value).ToArray());
            }
            else
                return Task.FromResult(source.ToArray());
        }

        /// <summary>
        /// Given a base query and page parameters, generates a page of data wrapped in a Search Result.
        /// </summary>
        /// <param name="source">Base query that will be used to pull the data items</param>
        /// <param name="pageIndex">What page of data are we retrieving</param>
        /// <param name="pageSize">How many items are on a page, max.</param>
        /// <returns>Task generating a Search Result</returns>
        public static Task<SearchResult<T>> CreateAsync(IQueryable<T> source, int? pageIndex, int? pageSize)
        {
            // With both values given, the query runs twice: once for the total count and once for
            // the page rows.
            if (pageIndex.HasValue && pageSize.HasValue)
            {
                // Total count is taken over the whole query before skipping, so PageCount covers
                // all matches.
                int itemCount = source.Count();
                return Task.FromResult(new SearchResult<T>(source.Skip(pageIndex.Value * pageSize.Value)
                    .Take(pageSize.Value).ToList(), itemCount, pageIndex.Value, pageSize.Value));
            }
            else
                return Task.FromResult(new SearchResult<T>(source.ToArray()));
        }
        #endregion
    }
}
