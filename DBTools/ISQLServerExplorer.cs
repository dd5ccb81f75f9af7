/*
 * Shows a modal dialog and returns its Path as a string; Explore creates the dialog, blocks in
 * ShowDialog until it closes, reads Path, then disposes it. Alongside, NodeImage numbers image
 * indexes with separate closed and open folder entries, while NodeType keeps one folder kind, and
 * NodeData pairs such a type with a name.
 */
using System;
using System.Windows.Forms;
using Prirelix.DB.Connection;
using System.IO;
using System.Runtime.InteropServices;

namespace DBTools
{
    internal enum NodeImage
    {
        drive = 0,
        closedFolder = 1,
        openFolder = 2,
        file = 3
    }

    internal enum NodeType
    {
        drive=0,
        folder=1,
        file=2
    }

     class NodeData
    {
    private NodeType _type;
    private string _strName;
    public NodeData(NodeType type, string strName)
    {
        _type=type;
        _strName=strName;
    }
    public NodeType Type
    {
        get 
        { 
            return _type;
        }
        set
        {
            _type=value;
        }
    }

    public string Name
    {
        get 
        { 
            return _strName;
        }
        set
        {
            _strName=value;
        }
    }
    }

    [Guid("396BF511-CE84-4a7e-891A-D460081BB989")]
    public interface ISQLServerExplorer
    {
        string Explore();
    }

    [Guid("53B40362-F84F-4e6b-9A31-4BD38C03A331")]
    public class SQLServerExplorer : ISQLServerExplorer
    {
        public SQLServerExplorer()
        {
        }

        public string Explore()
        {
            using (SQLServerExplorerDlg dlg = new SQLServerExplorerDlg())
            {
                dlg.ShowDialog();
                // The dialog result is ignored, so Path is returned however the dialog was closed.
                return dlg.Path;
            }
        }
    }
}
