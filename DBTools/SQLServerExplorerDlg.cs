/*
 * Lets the user browse the SQL Server host's file system over the shared database connection and
 * pick or type a file path there. On load, the drive list comes from xp_fixeddrives. Each folder's
 * children are fetched from xp_dirtree only on its first expansion, and that path is then cached.
 * Selecting a node or typing a name rebuilds the full path from the node's ancestors. OK or a
 * double-click stores that path in Path and closes the dialog. InitialLoad must run first, because
 * it sets _con, which every later query and GetServerName read.
 */
using DBTools;
using System ;
using System.Collections ;
using System.IO ;
using System.Drawing;
using System.ComponentModel ;
using System.Windows.Forms ;
using System.Data.SqlClient;
using System.Data ;

namespace DBTools
{
	internal class SQLServerExplorerDlg : Form
	{

		/// <summary>
		/// Keys are full node paths whose children are already loaded; the values are unused.
		/// Without this, every re-expand would query again and add the children a second time.
		/// </summary>
		private System.Collections.Hashtable _nodeExpanded;

		private void _dir_BeforeExpand(object sender, TreeViewCancelEventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor ;
			TreeNode currentNode = e.Node ;
			
			string strPath = GetNodePath (currentNode) ;
			
			// On first expansion, Clear removes the empty placeholder child that was added when
			// the node was created.
			if ( _nodeExpanded[ strPath ] == null )
			{
				currentNode.Nodes.Clear ();
				ArrayList subs = GetSubdirectories (strPath) ;
				for (int i = 0; i < subs.Count; i++ )
				{
					TreeNode tn = new TreeNode (subs[i].ToString () ,(int)NodeImage.closedFolder,(int)NodeImage.closedFolder) ;
					tn.Tag = new NodeData (NodeType.folder, subs[i].ToString ()) ;
					// Placeholder so the tree shows an expand marker before the children are
					// known.
					tn.Nodes.Add ( "" ) ;
					currentNode.Nodes.Add ( tn ) ;
				}
				ArrayList files = GetFiles (strPath) ;
				for (int i = 0; i < files.Count; i++ )
				{
					TreeNode tn = new TreeNode (files[i].ToString () ,(int)NodeImage.file,(int)NodeImage.file) ;
					tn.Tag = new NodeData (NodeType.file, files[i].ToString ()) ;
					currentNode.Nodes.Add ( tn ) ;
				}
				
				_nodeExpanded.Add (strPath, "") ;
			}

			Cursor.Current = Cursors.Default ;
		}
		
		private ArrayList GetSubdirectories (string strPath)
		{
			try
			{
				ArrayList subs = new ArrayList () ;
				DataSet ds = new DataSet() ;
				// With depth 1 and file flag 1, xp_dirtree returns one row per entry, with a name
				// and a file column where 0 means a directory. GetFiles runs the same query and
				// keeps the opposite rows, so each expansion makes two round trips.
				SqlDataAdapter da = new SqlDataAdapter ( "master..xp_dirtree @path, 1, 1", _con ) ;
				da.SelectCommand.Parameters.Add ( "@path", SqlDbType.NVarChar, 4000 ).Value = strPath ;
				da.Fill ( ds ) ;
				for ( int i= 0; i < ds.Tables[0].Rows.Count ; i ++ )
				{
					DataRow dr = ds.Tables[0].Rows[i] ;
					if ( Convert.ToInt32 ( dr["file"] ) != 0 )
						continue ;
					string name = dr["subdirectory"].ToString () ;
					subs.Add (name) ;
				}
				return subs ;
			}
			catch ( Exception exc )
			{
				// Any failure is rethrown with this message, and the original error is kept as the
				// inner exception.
				throw new Prirelix.BriviRix.BriviRix ("Cannot retrieve subdirectories", exc) ;
			}
		}
		
		private ArrayList GetFiles (string strPath)
		{
			try
			{
				ArrayList files = new ArrayList () ;
				
				DataSet ds = new DataSet() ;
				SqlDataAdapter da = new SqlDataAdapter ( "master..xp_dirtree @path, 1, 1", _con ) ;
				da.SelectCommand.Parameters.Add ( "@path", SqlDbType.NVarChar, 4000 ).Value = strPath ;
				da.Fill ( ds ) ;
				for ( int i= 0; i < ds.Tables[0].Rows.Count ; i ++ )
				{
					DataRow dr = ds.Tables[0].Rows[i] ;
					if ( Convert.ToInt32 ( dr["file"] ) == 0 )
						continue ;
					string name = dr["subdirectory"].ToString () ;
					files.Add (name) ;
				}
				return files ;
			}
			catch ( Exception exc )
			{
				throw new Prirelix.BriviRix.BriviRix ("Cannot retrieve files", exc) ;
			}
		}
		
		private void _dir_AfterExpand(object sender, TreeViewEventArgs e)
		{
			if ( e.Node == null ) return ;
			NodeData nd = (NodeData)e.Node.Tag ;
			// Only folders switch icons; drives and files keep theirs.
			if ( nd.Type == NodeType.folder )
				e.Node.ImageIndex = (int)NodeImage.openFolder ;

		}

		private void _dir_AfterCollapse(object sender, TreeViewEventArgs e)
		{
			if ( e.Node == null ) return ;
			NodeData nd = (NodeData)e.Node.Tag ;
			if ( nd.Type == NodeType.folder )
				e.Node.ImageIndex = (int)NodeImage.closedFolder ;			
		}

		private AxACTIVESKINLib.AxSkin _skn;
		private System.Windows.Forms.TreeView _dir;
		private System.Windows.Forms.TextBox _txtFile;
		private System.Windows.Forms.Label _lblFileT;
		private System.Windows.Forms.Button _btnOK;
		private System.Windows.Forms.Button _btnCancel;
		private System.Windows.Forms.ImageList _imgTree;
		private System.Windows.Forms.Label _lblSelectedFileT;
		private System.Windows.Forms.Label _lblSelectedFile;
		private System.Windows.Forms.StatusBar _sb;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Remains empty until SetResult succeeds, so an empty Path means nothing was chosen.
		/// </summary>
		private string _strPath = "";
		private System.Data.SqlClient.SqlConnection _con = null ;

		/// <summary>
		/// OK is enabled only when a node is selected and the trimmed name is non-empty with no
		/// inner space. For example, "my file.bak" disables OK and shows the status message.
		/// </summary>
		private void SetEnabled ()
		{
			_sb.Text = "";
			string strFile = _txtFile.Text.Trim () ;
			
			TreeNode tn = _dir.SelectedNode ;
			if ( tn == null ) 
			{
				_btnOK.Enabled = false ;
				return ;
			}
			
			if ( _txtFile.Text.Trim().Length > 0)
			{
				// check if the file contains spaces
				int nPos = strFile.IndexOf(' ');
				if ( nPos > -1 )
				{
					_btnOK.Enabled = false ;
					_sb.Text = "Spaces are not allowed in the file name" ;
					return ;
				}
				
				_btnOK.Enabled = true ;
			}
			else
				_btnOK.Enabled = false ;
		}
		
		private void _dir_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if ( e.Node == null ) return ;
			NodeData nd = (NodeData)e.Node.Tag ;
			
			// Selecting a folder or drive clears the name. That fires TextChanged, which
			// recomputes the label again.
			if ( nd.Type == NodeType.file )
			{
				_txtFile.Text = nd.Name ;
			}
			else
				_txtFile.Text = "" ;
			
			_lblSelectedFile.Text = GetSelection () ;
			SetEnabled () ;
		}

		private void _txtFile_TextChanged(object sender, EventArgs e)
		{
			_lblSelectedFile.Text = GetSelection () ;
			SetEnabled () ;
		}
		
		/// <summary>
		/// For a file node the parent folder is used, so a typed name replaces the selected file's
		/// name. Example: C:\ &gt; Backup &gt; a.bak gives GetNodePath(Backup) = "C:\Backup",
		/// combined with "a.bak" as "C:\Backup\a.bak". With an empty name, the folder path alone is
		/// returned.
		/// </summary>
		private string GetSelection ()
		{
			TreeNode tn = _dir.SelectedNode ;
			if ( tn == null ) return "" ;
			NodeData nd = (NodeData)tn.Tag ;
			
			if ( nd.Type == NodeType.file )
			{
				tn = tn.Parent ;
			}
			
			return System.IO.Path.Combine(GetNodePath (tn), _txtFile.Text.Trim ()) ;
		}
		
		private void SetResult ()
		{
			// An empty name leaves _strPath unchanged, so the dialog stays open.
			if ( _txtFile.Text.Trim().Length == 0)
				return ;
			
			_strPath = GetSelection () ;
		}
		
		private void _btnOK_Click(object sender, System.EventArgs e)
		{
			SetResult () ;
			
			if ( _strPath.Length > 0 )
				Close () ;
		}

		private void _txtFileOnFocus (object sender, EventArgs e)
		{
			_txtFile.SelectAll ();
		}
		public SQLServerExplorerDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Selecting all text on focus lets a typed name replace the current one at once.
			_txtFile.GotFocus += new EventHandler (_txtFileOnFocus) ;
			_nodeExpanded = new System.Collections.Hashtable () ;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();

			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SQLServerExplorerDlg));

			this._skn = new AxACTIVESKINLib.AxSkin();

			this._dir = new System.Windows.Forms.TreeView();

			this._txtFile = new System.Windows.Forms.TextBox();

			this._lblFileT = new System.Windows.Forms.Label();

			this._btnOK = new System.Windows.Forms.Button();

			this._btnCancel = new System.Windows.Forms.Button();

			this._imgTree = new System.Windows.Forms.ImageList(this.components);

			this._lblSelectedFileT = new System.Windows.Forms.Label();

			this._lblSelectedFile = new System.Windows.Forms.Label();

			this._sb = new System.Windows.Forms.StatusBar();

			((System.ComponentModel.ISupportInitialize)(this._skn)).BeginInit();

			this.SuspendLayout();
			// 
			// _skn
			// 
			this._skn.Enabled = true;

			this._skn.Location = new System.Drawing.Point(0, 0);

			this._skn.Name = "_skn";

			this._skn.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("_skn.OcxState")));

			this._skn.Size = new System.Drawing.Size(32, 32);

			this._skn.TabIndex = 0;
			// 
			// _dir
			// 
			this._dir.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

			this._dir.HideSelection = false;

			this._dir.ImageIndex = -1;

			this._dir.Location = new System.Drawing.Point(8, 8);

			this._dir.Name = "_dir";

			this._dir.SelectedImageIndex = -1;

			this._dir.Size = new System.Drawing.Size(360, 304);

			this._dir.TabIndex = 0;

			this._dir.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this._dir_AfterExpand);

			this._dir.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this._dir_AfterCollapse);

			this._dir.DoubleClick += new System.EventHandler(this._dir_DoubleClick);

			this._dir.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this._dir_AfterSelect);

			this._dir.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this._dir_BeforeExpand);

			// 
			// _txtFile
			// 
			this._txtFile.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

			this._txtFile.Location = new System.Drawing.Point(41, 325);

			this._txtFile.Name = "_txtFile";

			this._txtFile.Size = new System.Drawing.Size(327, 22);

			this._txtFile.TabIndex = 2;

			this._txtFile.Text = "";

			this._txtFile.TextChanged += new System.EventHandler(this._txtFile_TextChanged);

			// 
			// _lblFileT
			// 
			this._lblFileT.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

			this._lblFileT.Location = new System.Drawing.Point(8, 328);

			this._lblFileT.Name = "_lblFileT";

			this._lblFileT.Size = new System.Drawing.Size(32, 23);

			this._lblFileT.TabIndex = 1;

			this._lblFileT.Text = "&File:";

			// 
			// _btnOK
			// 
			this._btnOK.Location = new System.Drawing.Point(204, 389);

			this._btnOK.Name = "_btnOK";

			this._btnOK.Size = new System.Drawing.Size(75, 33);

			this._btnOK.TabIndex = 3;

			this._btnOK.Text = "OK";
			
			this._btnOK.Click += new EventHandler(this._btnOK_Click);
			// 
			// _btnCancel
			// 
			this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;

			this._btnCancel.Location = new System.Drawing.Point(293, 389);

			this._btnCancel.Name = "_btnCancel";

			this._btnCancel.Size = new System.Drawing.Size(75, 33);

			this._btnCancel.TabIndex = 4;

			this._btnCancel.Text = "Cancel";

			// 
			// _imgTree
			// 
			this._imgTree.ImageSize = new System.Drawing.Size(16, 16);

			this._imgTree.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imgTree.ImageStream")));

			this._imgTree.TransparentColor = System.Drawing.Color.Transparent;

			// 
			// _lblSelectedFileT
			// 
			this._lblSelectedFileT.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

			this._lblSelectedFileT.Location = new System.Drawing.Point(8, 360);

			this._lblSelectedFileT.Name = "_lblSelectedFileT";

			this._lblSelectedFileT.Size = new System.Drawing.Size(88, 23);

			this._lblSelectedFileT.TabIndex = 5;

			this._lblSelectedFileT.Text = "Selected File:";

			// 
			// _lblSelectedFile
			// 
			this._lblSelectedFile.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

			this._lblSelectedFile.Location = new System.Drawing.Point(96, 360);

			this._lblSelectedFile.Name = "_lblSelectedFile";

			this._lblSelectedFile.Size = new System.Drawing.Size(272, 23);

			this._lblSelectedFile.TabIndex = 6;

			// 
			// _sb
			// 
			this._sb.Location = new System.Drawing.Point(0, 426);

			this._sb.Name = "_sb";

			this._sb.Size = new System.Drawing.Size(378, 22);

			this._sb.SizingGrip = false;

			this._sb.TabIndex = 7;

			// 
			// SQLServerExplorerDlg
			// 
			this.AcceptButton = this._btnOK;

			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);

			this.CancelButton = this._btnCancel;

			this.ClientSize = new System.Drawing.Size(378, 448);

			this.Controls.Add(this._sb);

			this.Controls.Add(this._lblSelectedFile);

			this.Controls.Add(this._lblSelectedFileT);

			this.Controls.Add(this._btnCancel);

			this.Controls.Add(this._btnOK);

			this.Controls.Add(this._lblFileT);

			this.Controls.Add(this._txtFile);

			this.Controls.Add(this._dir);

			this.Controls.Add(this._skn);

			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;

			this.MaximizeBox = false;

			this.MinimizeBox = false;

			this.Name = "SQLServerExplorerDlg";

			this.ShowInTaskbar = false;

			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

			this.Text = "SQLServerExplorerDlg";

			this.Closing += new System.ComponentModel.CancelEventHandler(this.SQLServerExplorerDlg_Closing);

			this.Load += new System.EventHandler(this.SQLServerExplorerDlg_Load);

			((System.ComponentModel.ISupportInitialize)(this._skn)).EndInit();

			this.ResumeLayout(false);

		}
		#endregion

		private void SQLServerExplorerDlg_Load(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor ;
			Prirelix.UI.Util.SkinDotNet.ApplySkin ( _skn, this ) ;
			
			_dir.ImageList = this._imgTree ;
			
			// Must precede GetServerName, which reads _con.DataSource.
			InitialLoad () ;
			SetEnabled () ;
			this.Text = GetServerName () ;
			
			Cursor.Current = Cursors.Default ;
		}
		
		public string Path
		{
			get{ return _strPath ; }
		}

		/// <summary>
		/// Behaves like OK. Double-clicking a folder while the name is empty does not close the
		/// dialog.
		/// </summary>
		private void _dir_DoubleClick (object sender, EventArgs e)
		{
			SetResult () ;
			
			if ( _strPath.Length > 0 )
				Close () ;
		}

		private void SQLServerExplorerDlg_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}
		
		private string GetServerName ()
		{
			try
			{
				return _con.DataSource ;
				 
			}
			catch ( Exception exc )
			{
				throw new Prirelix.BriviRix.BriviRix ("Cannot obtain database connection", exc) ;
			}
		}
		
		private void InitialLoad ()
		{
			try
			{
				_con = Prirelix.DB.Connection.VelveVioion.Connection ;
			
				DataSet ds = new DataSet () ;
				SqlDataAdapter da = new SqlDataAdapter ( "master..xp_fixeddrives", _con ) ;
				da.Fill ( ds ) ;
				// obtain physicals drives
				for ( int i= 0; i < ds.Tables[0].Rows.Count ; i ++ )
				{
					DataRow dr = ds.Tables[0].Rows[i] ;
					// The display text includes free space, but the Tag holds only the drive root,
					// such as "C:\". Paths are built from the Tag, never from the text.
					string strDrvText = dr["drive"] + ":\\" + " (" + dr["MB free"].ToString() + " MB free)" ;
					TreeNode tn = new TreeNode ( strDrvText, (int)NodeImage.drive, (int)NodeImage.drive) ;
					tn.Tag = new NodeData (NodeType.drive, dr["drive"] + ":\\") ;
					_dir.Nodes.Add ( tn ) ;
					tn.Nodes.Add ( "" );
				}
			}
			catch ( Exception exc )
			{
				throw new Prirelix.BriviRix.BriviRix ("Cannot obtain database connection", exc) ;  
			}
		}
		
		
		/// <summary>
		/// Recurses to the root drive and joins the Tag names on the way back: "C:\" then "Backup"
		/// gives "C:\Backup".
		/// </summary>
		private string GetNodePath ( TreeNode tn)
		{
			if ( tn.Parent == null )
			{
				return ((NodeData)tn.Tag).Name ;
			}
			return System.IO.Path.Combine(GetNodePath(tn.Parent), ((NodeData)tn.Tag).Name) ;
			
		}
	}
}
