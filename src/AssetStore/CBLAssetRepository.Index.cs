/*
 * Builds the Couchbase Lite indexes for the asset store. _CreateViews first installs a document-id
 * filter and the converters between stored documents and models, then creates four map views:
 * metadata, association, marker and attachment. Each view callback gets the new object and its
 * former version. Unchanged sub-items are marked with Keep, and changed ones get a fresh index
 * document through Save. Alias assets only get an aliasOf entry in the metadata view and are
 * skipped by the other three. The helpers below build the per-marker and per-attachment index
 * documents, and the _Preproc helpers delete index documents by id.
 */
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using CYLAREX.VALRINEX.Hub.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
	public partial class CBLAssetRepositoryCore
	{
		/// <summary>
		/// Versions of the map functions; a change rebuilds that view.
		/// </summary>
		private static class ViewVersion
		{
			/// <summary>
			/// Asset is hashed together with all metadata schemas, so the metadata view's hash
			/// changes when either this string or any schema changes; the other three versions are
			/// hashed alone.
			/// </summary>
			public const string Asset = "asset-1";
			public const string Association = "association-1";
			public const string Marker = "marker-1";
			public const string Attachment = "attachment-1";
		}

		#region create views
		/// <summary>
		/// allSchemas only feeds the metadata view's hash; the association, marker and attachment
		/// views depend on their version strings alone.
		/// </summary>
		void _CreateViews( IList<MetadataSchema> allSchemas )
		{
			// feature independent
			viewFilterRegist = assetDB.RegisterVerifyViewFilter( docId =>
			{
				// filter metadataschema out
				if ( docId == AssetRepositoryDefs.MetadataSchemaDocId ) { return false; }

				// Every document id other than the metadata schema document passes the filter.
				return true;
			} );

			// Picks the model type from the stored docType: Asset is deserialized from JSON with
			// convertOpt, and MetadataSchema goes through CBLDocToModel.
			assetDB.ConvertToModel = ( doc ) => {
				try
				{
					// A missing docType reads as null, matches no case and ends at the final
					// return null, as do unknown types and any exception swallowed by the catch.
					var type = doc.GetNullableEnum<AssetStoreDocType>( "docType" );
					switch ( type )
					{
						case AssetStoreDocType.Asset:
							return doc.JsonToModel<Asset>(
								new () { Options = convertOpt }
							);

						case AssetStoreDocType.MetadataSchema:
							return doc.CBLDocToModel<MetadataSchemaDocument>();
					}
				}
				catch { }
				return null;
			};

			// Inverse of ConvertToModel; any model other than Asset or MetadataSchemaDocument
			// yields null.
			assetDB.ConvertToDocument = ( model ) => {
				switch ( model )
				{
					case Asset asset:
						return asset.ToCBLDocument();

					case MetadataSchemaDocument schemaDoc:
						return schemaDoc.ToCBLDocument();
				}
				return null;
			};

			// Pair of case-related key names used by the type-uri:caseInsens index below.
			var uriKeys = SearchDataSchemaKey.AssocUri.GetUriPropertyKeys();

			// asset
			factory.CreateView(
				assetDB,
				"metadata",
				locCfg,
				CBLMapView.Option.CreateOrKeep | CBLMapView.Option.ResetIndexIfSchemaNotMatch | (cblConfigOpt.Value.ResetViewIndex == true ? CBLMapView.Option.ResetIndex : default),
				hashSvc.GetHash(allSchemas, ViewVersion.Asset),
				new CBLDBIndexConfig[] {
					new() {
						// Every index here except the unnamed AliasOf one leads with
						// ViewDocTypeKey, so queries on these names are split by view document
						// type first.
						keys = [ViewDocTypeKey, "asset:modified"],
						name = "type-modified"
					},
					new() {
						keys = [ViewDocTypeKey, CBLMapView.DocIdName],
						name = "type-assetId"
					},
					new() {
						keys = [ViewDocTypeKey, SearchDataSchemaKey.RelationTo, CBLMapView.DocIdName],
						name = "type-relationTo"
					},
					new() {
						keys = [SearchDataSchemaKey.AliasOf]
					},
					new() {
						keys = [ViewDocTypeKey, SearchDataSchemaKey.AssetEdl],
						name = "type-edl"
					},
					new() {
						keys = [ViewDocTypeKey, uriKeys.caseIdx, uriKeys.caseOrIdx],
						name = "type-uri:caseInsens"
					},
					new() {
						keys = [ViewDocTypeKey, SearchDataSchemaKey.AssetType, "association:Original:state", "asset:metadata:displayDate"],
						name = "type-assetType-date",
					},
					new() {
						keys = [ViewDocTypeKey, SearchDataSchemaKey.AssetType, "association:Original:state", "asset:metadata:name".GetNotExactKey()],
						name = "type-assetType-name-v2",
					},
					new() {
						keys = [ViewDocTypeKey, SearchDataSchemaKey.ClipProjectId, CBLMapView.DocIdName],
						name = "type-clipProjectId",
					},
					new() {
						keys = [ViewDocTypeKey, "asset:metadata:importFileSize"],
						name = "type-importFileSize",
					},
					new() {
						keys = [ViewDocTypeKey, "asset:metadata:" + SchemaKeyToQuery( "mync.importURI" )],
						name = "type-importURI",
					},
				},
				( object obj, object formerObj, CBLMapView.IOperator viewOpe ) =>
				{
					// Objects that are not Asset write nothing to the metadata view.
					if ( obj is Asset asset )
					{
						var formerAsset = formerObj as Asset;
						using var doc = new MutableDocument( asset.id );
						doc.SetString( ViewDocTypeKey, ViewDocType.Asset.ToString() );
						doc.SetEnum<AssetStoreDocType>( "docType", AssetStoreDocType.Asset );

						// 實體 asset 索引
						if ( string.IsNullOrEmpty( asset.aliasOf ) )
						{
							// One builder is shared by the asset pass and every association-type
							// pass, so text from all of them accumulates in it.
							var fullText = new StringBuilder();
							_IndexAssetMetadata( viewOpe, doc, asset, formerAsset, fullText );

							// association analytics data
							foreach ( AssociationType assocType in Enum.GetValues( typeof( AssociationType ) ) )
							{
								// AssociationType.None is indexed without metadata; every other
								// type includes it.
								bool includeMetadata = assocType != AssociationType.None;
								_IndexAssociationMetadata(
									viewOpe,
									doc, asset, assocType, includeMetadata, fullText
								);
							}
						}
						// alias
						else
						{
							// Alias assets carry only the aliasOf key here, with no metadata or
							// association data.
							doc.SetString( SearchDataSchemaKey.AliasOf, asset.aliasOf );
						}

						// Unlike the other views, this callback saves the metadata document
						// without first comparing it to formerAsset.
						viewOpe.Save( doc, "metadata" );
					}
				}
			);

			// association (for search uri)
			(string caseIdx, string caseOrIdx) = "uri".GetUriPropertyKeys();

			// Indexes each association of a non-alias asset under its own id. caseIdx and
			// caseOrIdx come from the same "uri" name that is stored below.
			factory.CreateView(
				assetDB,
				"association",
				locCfg,
				CBLMapView.Option.CreateOrKeep | CBLMapView.Option.ResetIndexIfSchemaNotMatch | CBLMapView.Option.EnablePreproc | (cblConfigOpt.Value.ResetViewIndex == true ? CBLMapView.Option.ResetIndex : default),
				hashSvc.GetHash( ViewVersion.Association ),
				new CBLDBIndexConfig[]
				{
					new() { keys = ["uri", "type"] },
					new() { keys = [caseIdx, caseOrIdx] }
				},
				( object obj, object formerObj, CBLMapView.IOperator viewOpe ) =>
				{
					// asset save only (ignore alias)
					if ( obj is Asset asset && string.IsNullOrEmpty( asset.aliasOf ) && asset.associations != null )
					{
						var formerAsset = formerObj as Asset;
						// formerAsset?.associations passes null when there is no former asset.
						foreach ( var ( assoc, formerAssoc ) in asset.associations.IdZipRestrict1( formerAsset?.associations ) )
						{
							// check same model
							if ( assoc.SafeDeepEquals( formerAssoc ) )
							{
								// An unchanged association keeps its existing index document
								// instead of being rewritten.
								viewOpe.Keep( assoc.id );
								continue;
							}

							// insert new index doc
							using var newDoc = new MutableDocument( assoc.id );
							newDoc.SetString( ViewDocTypeKey, ViewDocType.Assoc.ToString() );

							newDoc.StoreAndIndexUriForEq( "uri", assoc.uri );
							newDoc.SetOrNoneEnum<AssociationType>( "type", assoc.type );
							newDoc.SetOrNone( "fileId", assoc.fileId );
							newDoc.SetOrNone( "diskId", assoc.diskId );

							// Copies the owning asset's type onto the association document so
							// association lookups can filter by asset type.
							newDoc.SetOrNoneEnum<AssetType>( "asset:type", asset.assetType );

							viewOpe.Save( newDoc, "association" );
						}
					}
				}
			);

			// marker
			factory.CreateView(
				assetDB,
				"marker",
				locCfg,
				CBLMapView.Option.CreateOrKeep | CBLMapView.Option.ResetIndexIfSchemaNotMatch | CBLMapView.Option.EnablePreproc | (cblConfigOpt.Value.ResetViewIndex == true ? CBLMapView.Option.ResetIndex : default),
				hashSvc.GetHash( ViewVersion.Marker ),
				new CBLDBIndexConfig[]
				{
					new() { keys = ["clip:id"] },
					new() { keys = ["association:id"] }
				},
				( object obj, object formerObj, CBLMapView.IOperator viewOpe ) =>
				{
					// asset save only (ignore alias)
					if ( obj is Asset asset && string.IsNullOrEmpty( asset.aliasOf ) )
					{
						var formerAsset = formerObj as Asset;

						// index markers for each layer
						_IndexMarkers( viewOpe, asset, asset, formerAsset, null, null );

						foreach ( var (assoc, formerAssoc) in asset.associations.IdZipRestrict1( formerAsset?.associations ) )
						{
							_IndexMarkers( viewOpe, asset, assoc, formerAssoc, "association", assoc.id );
						}

						foreach ( var (clip, formerClip) in asset.clips.IdZipRestrict1( formerAsset?.clips ) )
						{
							_IndexMarkers( viewOpe, asset, clip, formerClip, "clip", clip.id );
						}
					}
				}
			);

			// attachment
			factory.CreateView(
				assetDB,
				"attachment",
				locCfg,
				CBLMapView.Option.CreateOrKeep | CBLMapView.Option.ResetIndexIfSchemaNotMatch | CBLMapView.Option.EnablePreproc | (cblConfigOpt.Value.ResetViewIndex == true ? CBLMapView.Option.ResetIndex : default),
				hashSvc.GetHash( ViewVersion.Attachment ),
				new CBLDBIndexConfig[]
				{
					new() { keys = ["key"] }
				},
				( object obj, object formerObj, CBLMapView.IOperator viewOpe ) =>
				{
					if ( obj is Asset asset && string.IsNullOrEmpty( asset.aliasOf ) )
					{
						var formerAsset = formerObj as Asset;
						// Attachment holders are paired by id with the former asset's holders
						// before their attachments are compared.
						foreach ( var (holder, formerHolder) in asset.FlattenNotEmptyAttachmentHolder().IdZipRestrict1( formerAsset?.FlattenNotEmptyAttachmentHolder() ) )
						{
							string subDocName = null;
							string subDocId = null;

							// The holder type decides which parent-id field is written; any other
							// holder type leaves both values null, so _IndexAttachment adds no
							// parent field.
							switch ( holder )
							{
								case Association assoc:
									// These names already end in ":id" because _IndexAttachment
									// uses them as field names directly, while _IndexMarkerDoc
									// appends ":id" itself.
									subDocName = "association:id";
									subDocId = assoc.id;
									break;

								case Clip clip:
									subDocName = "clip:id";
									subDocId = clip.id;
									break;

								case Marker marker:
									subDocName = "marker:id";
									subDocId = marker.id;
									break;
							}

							foreach ( var (att, formerAtt) in holder.attachments.IdZipRestrict1( formerHolder?.attachments ) )
							{
								if ( att.SafeDeepEquals( formerAtt ) )
								{
									viewOpe.Keep( att.id );
								}
								else
								{
									_IndexAttachment( viewOpe, att, asset, subDocName, subDocId );
								}
							}
						}
					}
				}
			);
		}

		/// <summary>
		/// Writes one index document per attachment, under the attachment's id, into the attachment
		/// view.
		/// </summary>
		void _IndexAttachment( CBLMapView.IOperator viewOpe, Attachment att, Asset asset, string subDocName, string subDocId )
		{
			using var newDoc = new MutableDocument( att.id );
			newDoc.SetString( ViewDocTypeKey, ViewDocType.Attach.ToString() );

			newDoc.SetOrNoneEnum<AssetType>( "asset:type", asset.assetType );
			if ( subDocName != null )
			{
				newDoc.SetOrNone( subDocName, subDocId );
			}

			// The "key" field that the attachment view indexes is set only when the blob holder is
			// an ICBLBlobHolder; otherwise the document has no key.
			if ( att.blobHolder is ICBLBlobHolder blobHolder )
			{
				newDoc.SetString( "key", blobHolder.BlobKey );
			}

			// store content type in int-coding
			// if not found, store content type in raw format
			var contentTypeIndex = contentTypeMap.GetIndex( att.contentType );
			// A non-negative map index is stored as an int under "CT:i"; a negative result stores
			// the raw string under "CT:s". Exactly one of the two fields is set, so a content-type
			// query must check both.
			if ( contentTypeIndex >= 0 )
			{
				newDoc.SetInt( "CT:i", contentTypeIndex );
			}
			else
			{
				newDoc.SetString( "CT:s", att.contentType );
			}

			viewOpe.Save( newDoc, "attachment" );
		}

		/// <summary>
		/// Deletes the index document that shares the attachment's id and writes nothing new.
		/// </summary>
		void _PreprocAttachment( CBLMapView.IPreprocOperator viewOpe, Attachment att )
		{
			viewOpe.Delete( att.id );
		}

		/// <summary>
		/// Returns an undisposed MutableDocument; the caller owns it and disposes it, as
		/// _IndexMarkers does with using.
		/// </summary>
		MutableDocument _IndexMarkerDoc( Marker marker, bool original, Asset asset, string subDocName, string subDocId )
		{
			var markerDoc = new MutableDocument( marker.id );
			markerDoc.SetString( ViewDocTypeKey, ViewDocType.Marker.ToString() );

			// For example, "association" becomes the field "association:id", which matches the
			// marker view's index key; a null or empty name writes no parent field.
			if ( string.IsNullOrEmpty( subDocName ) == false ) { markerDoc.SetOrNone( subDocName + ":id", subDocId ); }

			markerDoc.SetBoolean( "marker:original", original );

			markerDoc.SetOrNoneEnum<MarkerType>( "marker:type", marker.markerType );
			markerDoc.SetOrNoneEnum<MarkerSubtype>( "marker:subtype", marker.markerSubtype );
			markerDoc.SetOrNoneEnum<ColorName>( "marker:color", marker.color );
			// The position is null when either range or inPoint is missing.
			markerDoc.SetOrNone( "marker:range:in:pos", marker.range?.inPoint?.pos );
			markerDoc.SetOrNoneEnum<AssetType>( "asset:type", asset.assetType );

			return markerDoc;
		}

		void _IndexMarkers( CBLMapView.IOperator viewOpe, Asset asset, IMetadataHolder mdh, IMetadataHolder formerMdh, string subDocName, string subDocId )
		{
			// MergeMarkers yields (marker, flag) pairs, and the flag is stored as marker:original.
			// Pairs are zipped by marker id, and those whose current marker is null are dropped,
			// so only current markers are kept or saved.
			var markers = mdh.MergeMarkers();
			var formerMarkers = formerMdh?.MergeMarkers();
			foreach ( var ( marker, formerMarker ) in markers.StringZip( formerMarkers, x => x.Item1.id ).Where( x => x.Item1.Item1 != null ) )
			{
				// skip if exactly same
				if ( formerMarker.Item1 != null
					&& marker.Item2 == formerMarker.Item2
					&& marker.Item1.SafeDeepEquals( formerMarker.Item1 ) )
				{
					viewOpe.Keep( marker.Item1.id );
					continue;
				}

				using var markerDoc = _IndexMarkerDoc( marker.Item1, marker.Item2, asset, subDocName, subDocId );

				viewOpe.Save( markerDoc, "marker" );
			}
		}

		/// <summary>
		/// Deletes the index document of every merged marker of the holder, by marker id.
		/// </summary>
		void _PreprocMarkers( CBLMapView.IPreprocOperator viewOpe, IMetadataHolder mdh )
		{
			foreach ( var m in mdh.MergeMarkers() )
			{
				viewOpe.Delete( m.Item1.id );
			}
		}
		#endregion
	}
}
