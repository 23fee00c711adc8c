/*
 * Builds a tree model whose top-level nodes wrap each record of a weld document, in record order.
 */
using Aga.Controls.Tree;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Model
{
    class DocumentModel : TreeModel
    {
        private readonly ObtarelWeldDocument _doc;

        public DocumentModel(ObtarelWeldDocument doc)
        {
            _doc = doc;
            foreach (var r in doc.Records)
            {
                Nodes.Add(new RecordNode(r));
            }
        }

    }
}
