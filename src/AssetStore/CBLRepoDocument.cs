using System;
using System.Linq;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;

namespace CYLAREX.VALRINEX.Hub.AssetStore {
  /// <summary>
  /// Pairs a database document with its JSON. Disposing it disposes the document, so it owns Doc.
  /// </summary>
  class CBLRepoDocument : IDbDocument, IDisposable {
    // document from the DB, can be mutable for save and null for views.
    public Document? Doc { get;}

    // document json from the DB
    public CBLConvertJsonInformation Json { get; }

    // the document model unpacked from the DB document.
    public IDocument? ModelCache { get; set; }

    public CBLRepoDocument(Document dbDoc, CBLConvertJsonInformation json) {
      Doc = dbDoc;
      Json = json;
    }

    public void Dispose() {
      Doc?.Dispose();
    }
  }
}
