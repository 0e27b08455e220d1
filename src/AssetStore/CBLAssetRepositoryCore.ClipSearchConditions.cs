/*
 * Builds N1QL search expressions for clip queries in which a metadata property takes precedence
 * over its source property. Each condition or compare becomes a CASE that uses the metadata
 * property where it counts as present, and otherwise the source property that _ToSourceSearchInfo
 * maps it to. Conditions on keys without the metadata prefix go to the URI-path handler. Such keys
 * get no special compare expression.
 */
using static CYLAREX.VALRINEX.Hub.Repository.AssetRepositoryConstants;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using CYLAREX.VALRINEX.Hub.CBL;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using System.Diagnostics.CodeAnalysis;
using CYLAREX.VALRINEX.Hub.N1ql;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using static CYLAREX.VALRINEX.Hub.CBL.N1ql.CBLN1qlSearchExtensions;
using CYLAREX.VALRINEX.Hub.Models.Search;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    public partial class CBLAssetRepositoryCore
        : IDisposable
    {
        #region GetViewResult
        /// <summary>
        /// Adds to the inherited query builder parameters the select results for the document id
        /// and sub-document id, and the grouping expressions keyed on document id.
        /// </summary>
        internal class GetViewResult
            : QueryBuilderParams
        {
            public ISelectResult SelectDocId { get; set; }

            public ISelectResult SelectSubDocId { get; set; }

            public IExpression[] GroupByDocId { get; set; }
        }
        #endregion

        private partial class ClipSearchInfoProvider
            : IN1qlSearchInfoProvider
        {
            public IN1qlExpr GetSpecialConditionExpression(
                N1qlSearchInfo info,
                Condition cond)
            {
                if (info.schemaKey.StartsWith(SchemaKeyPrefix_Metadata))
                {
                    N1qlSearchInfo? srcInfo = _ToSourceSearchInfo(info);
                    var checkParentExistsExpr = this.GetSpecialExistsPropertyExpression(info, true);
                    var propertyExpr = info.GetPropertyExpression();
                    // With a parent-exists check, the property counts as present when it is null
                    // or the parent exists; without one, it counts as present whenever it is not
                    // missing.
                    var propertyExistsExpr = checkParentExistsExpr != null ?
                        propertyExpr.IsNull().Or(checkParentExistsExpr) :
                        propertyExpr.IsNotMissing();
                    if (cond.ope == Operator.NotExist)
                    {
                        // A true value, where the metadata property is present, matches unless it
                        // is explicitly null (it must be missing or valued); otherwise the
                        // source's exists check with true decides.
                        if (cond.value.ValueKind == JsonValueKind.True)
                        {
                            return N1qlExpr.Case(
                                [(propertyExistsExpr, propertyExpr.IsMissing().Or(propertyExpr.IsValued()))],
                                this.GetExistsExpression(srcInfo, true));
                        }
                        else if (cond.value.ValueKind == JsonValueKind.False)
                        {
                            // A false value, where the metadata property is present, matches only
                            // when it is null; otherwise the source's exists check with false
                            // decides.
                            return N1qlExpr.Case(
                                [(propertyExistsExpr, propertyExpr.IsNull())],
                                this.GetExistsExpression(srcInfo, false));
                        }
                    }
                    {
                        // NotExist with a non-boolean value falls through to this general path, as
                        // do all other operators.
                        var condExpr = CBLN1qlSearchExtensions.ConditionToExpression(cond, info, this);
                        if (cond.ope == Operator.Equal ||
                            cond.ope == Operator.Like ||
                            cond.ope == Operator.In)
                        {
                            // For Equal, Like and In, an explicitly null metadata property is
                            // excluded from matching.
                            condExpr = condExpr.And(propertyExpr.IsValued().Or(propertyExpr.IsMissing()));
                        }
                        return N1qlExpr.Case(
                            [(propertyExistsExpr, condExpr)],
                            CBLN1qlSearchExtensions.ConditionToExpression(cond, srcInfo, this));
                    }
                }
                return GetSpecialConditionExpression_for_UriPath(this, info, cond);
            }

            public IN1qlExpr? GetSpecialCompareExpression(
                N1qlSearchInfo info,
                bool? overrideExactMatch)
            {
                if (info.schemaKey.StartsWith(SchemaKeyPrefix_Metadata))
                {
                    N1qlSearchInfo? srcInfo = _ToSourceSearchInfo(info);
                    // The compare uses the metadata property where it exists and the source
                    // property otherwise.
                    return N1qlExpr.Case(
                        [(this.GetExistsExpression(info, true), this.GetCompareExpression(info, overrideExactMatch))],
                        this.GetCompareExpression(srcInfo, overrideExactMatch));
                }
                return null;
            }

        }
    }
}
