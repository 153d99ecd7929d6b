/*
 * Runs a borderless, always-on-top floating toolbar. It reads a menu tree from System\Talvevex.xml
 * under the parent of the program folder and finds the group whose 标签 attribute is "飞诗". Each
 * child group of that group becomes a vertical toolbar column. Clicking a sub-group swaps the
 * column's contents, and clicking a column header goes back up a level. Clicking any other item
 * sends "(talvevex_run '(...))" to the window returned by CSharpAPIsDemo.GetTopAcadWindow, using
 * WM_COPYDATA. A 20 ms timer watches whether the cursor is over the form, and each time that
 * changes it calls GetCur to shrink or slide the form according to the chosen hide mode.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace TordaVex
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.Panel panel1;
		private System.ComponentModel.IContainer components;
		
		[DllImport("user32")]
		private static extern int ReleaseCapture();  //非托管的Windows代码

		[DllImport("user32")]
		private static extern int SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);   //非托管的Windows代码

		/// Sends Data between processes
		public struct COPYDATASTRUCT 
		{
			public IntPtr dwData;
			public int cbData;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpData;
		}
		[DllImport("User32.dll", EntryPoint = "SendMessage")]
		private static extern int SendCmd(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

		[DllImport("user32")]
		private static extern int SetForegroundWindow(IntPtr hwnd);

		[DllImport("user32", EntryPoint = "GetWindowLongA")]
		private static extern int GetWindowLong(IntPtr hwnd, int nIndex);

		[DllImport("user32", EntryPoint = "SetWindowLongA")]
		private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong); 

		[DllImport("user32")]
		private static extern int SetWindowPos(IntPtr hwnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int wFlags);

		[DllImport("user32")]
		private static extern int WindowFromPoint(int xPoint, int yPoint);

		[DllImport("user32")]
		private static extern int GetParent(int hwnd);
		
		private System.Windows.Forms.ToolStripLabel FrmLabel;
		private System.Windows.Forms.ToolStripButton btnExit;
		private System.Windows.Forms.ToolStripDropDownButton HideModDropDown;
		private System.Windows.Forms.ToolStripMenuItem 从不隐藏ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem 靠边隐藏ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem 自动隐藏ToolStripMenuItem;

		/// <summary>
		/// Auto shrinks the form to a strip, Edge slides it off the top or left screen edge, and
		/// None leaves it in place.
		/// </summary>
		private enum HideMod {Auto,Edge,None};
		/// <summary>
		/// Holds the full form size, saved before an Auto collapse and restored on the next hover.
		/// </summary>
		private Size size;
		private HideMod hideMod;
		/// <summary>
		/// The cursor-inside state from the previous tick, so that GetCur runs only when the cursor
		/// crosses the form edge.
		/// </summary>
		private bool _Focus=false;

		private string talvevexPath;
		public Form1()
		{
			// The trailing backslash (a '/' under Mono) is trimmed so GetParent goes one level up.
			// For example, "...\TALVEVEX\Program\" gives "...\TALVEVEX".
			DirectoryInfo parPath= Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\','/'));
			talvevexPath=parPath.FullName;
			if(!File.Exists(talvevexPath+@"\System\Talvevex.xml"))
			{
				MessageBox.Show("\n\n放错了！\n\n请将本程序放于  TALVEVEX\\Program  目录下再执行！","云帆CAD",MessageBoxButtons.OK,MessageBoxIcon.Warning);
				// This fallback is checked again in Form1_Load, and the form closes if the XML
				// file is missing there too.
				talvevexPath="E:\\TALVEVEX";
			}
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.btnExit = new System.Windows.Forms.ToolStripButton();
			this.FrmLabel = new System.Windows.Forms.ToolStripLabel();
			this.HideModDropDown = new System.Windows.Forms.ToolStripDropDownButton();
			this.从不隐藏ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.靠边隐藏ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.自动隐藏ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.panel1 = new System.Windows.Forms.Panel();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// timer1
			// 
			this.timer1.Interval = 20;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// toolStrip1
			// 
			this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnExit,
            this.FrmLabel,
            this.HideModDropDown});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(202, 25);
			this.toolStrip1.TabIndex = 1;
			this.toolStrip1.Text = "toolStrip1";
			this.toolStrip1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
			// 
			// btnExit
			// 
			this.btnExit.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btnExit.Image = ((System.Drawing.Image)(resources.GetObject("btnExit.Image")));
			this.btnExit.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(23, 22);
			this.btnExit.Text = "退出";
			this.btnExit.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
			this.btnExit.Click += new System.EventHandler(this.buttonExit_Click);
			// 
			// FrmLabel
			// 
			this.FrmLabel.Name = "FrmLabel";
			this.FrmLabel.Size = new System.Drawing.Size(111, 22);
			this.FrmLabel.Text = "——悬浮窗体测试版";
			this.FrmLabel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
			// 
			// HideModDropDown
			// 
			this.HideModDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.HideModDropDown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.从不隐藏ToolStripMenuItem,
            this.靠边隐藏ToolStripMenuItem,
            this.自动隐藏ToolStripMenuItem});
			this.HideModDropDown.Image = TordaVex.Properties.Resources.Collapse;
			this.HideModDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.HideModDropDown.Name = "HideModDropDown";
			this.HideModDropDown.Size = new System.Drawing.Size(29, 22);
			this.HideModDropDown.Text = "隐藏方式";
			// 
			// 从不隐藏ToolStripMenuItem
			// 
			this.从不隐藏ToolStripMenuItem.Name = "从不隐藏ToolStripMenuItem";
			this.从不隐藏ToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.从不隐藏ToolStripMenuItem.Text = "从不隐藏";
			this.从不隐藏ToolStripMenuItem.Click += new System.EventHandler(this.从不隐藏ToolStripMenuItem_Click);
			// 
			// 靠边隐藏ToolStripMenuItem
			// 
			this.靠边隐藏ToolStripMenuItem.Name = "靠边隐藏ToolStripMenuItem";
			this.靠边隐藏ToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.靠边隐藏ToolStripMenuItem.Text = "靠边隐藏";
			this.靠边隐藏ToolStripMenuItem.Click += new System.EventHandler(this.靠边隐藏ToolStripMenuItem_Click);
			// 
			// 自动隐藏ToolStripMenuItem
			// 
			this.自动隐藏ToolStripMenuItem.Name = "自动隐藏ToolStripMenuItem";
			this.自动隐藏ToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.自动隐藏ToolStripMenuItem.Text = "自动隐藏";
			this.自动隐藏ToolStripMenuItem.Click += new System.EventHandler(this.自动隐藏ToolStripMenuItem_Click);
			// 
			// panel1
			// 
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 25);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(202, 63);
			this.panel1.TabIndex = 5;
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.ClientSize = new System.Drawing.Size(202, 88);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.toolStrip1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Margin = new System.Windows.Forms.Padding(2);
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.Text = "TALVEVEX Form";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.Form1_Load);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private bool CurIsOn()
		{
			// Bounds and MousePosition are both in screen coordinates, because the form has no
			// parent.
			return Bounds.Contains(MousePosition);
		}
		private void GetCur(bool enter)
		{ 
			if (enter)
			{
				SetForegroundWindow(this.Handle);
			}
			else
			{
				// On leaving, walk up from the window under the cursor through its parents; a
				// handle of 0 ends the walk. If the walk reaches the CAD window, that window gets
				// the foreground, except while the left button is held down.
				int hWnd=CSharpAPIsDemo.GetTopAcadWindow().hWnd;
				if (hWnd!=0)
				{
					Point mp=MousePosition;
					int pWnd=WindowFromPoint(mp.X,mp.Y);
					while(true)
					{
						if (pWnd==hWnd)
						{
							if (MouseButtons==MouseButtons.Left) break;
							SetForegroundWindow(new IntPtr(hWnd));
							break;
						}
						else if(pWnd==0)
							break;
						
						pWnd=GetParent(pWnd);
					}
				}
			}
			switch (hideMod) 
			{
				case HideMod.Auto:
					if (enter)
					{
						// The 30-pixel threshold separates the collapsed strip (toolbar height 25)
						// from the expanded form (88 at design size).
						if (Height<30)
						{
                            Size = size;
							AutoSize=true;
						}
					}
					else
					{
						if (Height>30)
						{
							size=Size;
							AutoSize=false;
							// Collapsing cuts the form to the toolbar height and to a width ending
							// 20 pixels past the label.
							Size =new Size(FrmLabel.Bounds.Right+20,toolStrip1.Height);
						}
					}
					break;

				case HideMod.Edge:
					// Checks run in order, top edge before left edge. For example, with Height 88
					// and Top 0, leaving sets Top to -86 so that 2 pixels stay on screen. Hovering
					// then sets Top to -(int)(25/1.2) = -20.
					if(Top<4&&(!enter))
					{
						Top=2-Height;
					}
					else if(enter&&Top<-10)
					{
						Top=-(int)(toolStrip1.Height/1.2);
					}
					else if(Left<4&&(!enter))
					{
						// The left edge works the same way, but a hover restores Left to -1.
						Left=2-Width;
					}
					else if(enter&&Left<-10)
					{
						Left=-1;
					}
					break;			

			}

		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			bool _on=CurIsOn();
			if (_on!=_Focus) 
			{
				_Focus=_on;
				GetCur(_on);
			}
		}

		static void SendCmdToAcad(int acadHwnd,string cmd)
		{
			if (acadHwnd!=0)
			{
				// cbData counts the bytes in the system default encoding plus one for the
				// terminator, matching the ANSI LPStr marshalling of lpData.
				byte[] _cmd=System.Text.Encoding.Default.GetBytes(cmd);
				COPYDATASTRUCT _data=new COPYDATASTRUCT();
				_data.dwData=new IntPtr(1);
				_data.lpData=cmd;
				_data.cbData=_cmd.Length+1;
				// Message 74 is WM_COPYDATA, and dwData is set to 1.
				SendCmd(acadHwnd,74,0,ref _data); 
				SetForegroundWindow(new IntPtr(acadHwnd)); 

			}
		}

		//控制显示隐藏方式
		private HideMod FrmHideMod
		{
			get
			{
				return hideMod;
			}
			set
			{
				// All menu items are unchecked first, so exactly one item ends up checked.
				// Choosing Auto also records the current size as the restore size.
				hideMod=value;
				//菜单选择自绘 只能手动
				foreach (object _m in HideModDropDown.DropDownItems) 
				{
					ToolStripMenuItem m=_m as ToolStripMenuItem;
					if (m!=null) m.Checked=false;
				}

				switch (value) 
				{
					case HideMod.Auto:
						this.size=Size;
						自动隐藏ToolStripMenuItem.Checked=true;
						break;
					case HideMod.Edge:
						
						靠边隐藏ToolStripMenuItem.Checked=true;
						break;
					case HideMod.None:

						从不隐藏ToolStripMenuItem.Checked=true;
						break;
				}
			}
		}
		private void 从不隐藏ToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			FrmHideMod=HideMod.None;
		}

		private void 靠边隐藏ToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			FrmHideMod=HideMod.Edge;
		}

		private void 自动隐藏ToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			FrmHideMod=HideMod.Auto;
		}


		//菜单数据
		private XmlElement fsxmGrp;
        //搜索并找到菜单源
		private void FindXmlFsxmGrp(XmlElement node)
		{
			// Searches depth-first through nested 群组 elements without entering a matching group. A
			// later match overwrites an earlier one, and if nothing matches, fsxmGrp stays null.
			if (node.GetAttribute("标签")=="飞诗") 
			{
				fsxmGrp=node;
				return;
			}
			foreach (XmlElement grp in node.SelectNodes("群组")) FindXmlFsxmGrp(grp);
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			// Neither folder holds the menu file: the warning has been shown, so the toolbar closes.
			if(!File.Exists(talvevexPath+@"\System\Talvevex.xml"))
			{
				Close();
				return;
			}
			XmlDocument doc=new XmlDocument();
            doc.Load(talvevexPath + @"\System\Talvevex.xml");
			// The 数据 element is the root of the menu tree; GetId stops climbing when it reaches
			// it.
			XmlElement rootnode=(XmlElement)doc.DocumentElement.SelectSingleNode("数据");
			FindXmlFsxmGrp(rootnode);

			Text=FrmLabel.Text=fsxmGrp.GetAttribute("标签")+FrmLabel.Text; //用于自动启动！

			// The stack reverses the add order. Because WinForms docks the last-added control
			// first, this reversal puts the first XML group in the leftmost column.
			Stack<Panel> pans=new Stack<Panel>();
			foreach (XmlElement grp in fsxmGrp.SelectNodes("群组"))
				pans.Push( MkGroup(grp));
		
			
			panel1.Controls.AddRange(pans.ToArray());
			panel1.AutoSize=true;
			UpHeight();
			// Edge mode is set after UpHeight so that the hide offsets use the final height.
			FrmHideMod=HideMod.Edge;

			timer1.Start();
		}
        //窗体自动适配高度
		private void UpHeight()
		{
			int th=0;
			// Controls[0] of each column is the ToolStrip placed there by UpGroup. The panel takes
			// the tallest column's height, and the form height follows from it.
			foreach (Panel _pan in panel1.Controls) th=Math.Max(_pan.Controls[0].Height,th);			
			panel1.Height=th;
			this.Height=panel1.Top+th;
		}


		private void Form1_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button== System.Windows.Forms.MouseButtons.Left)
			{
				ReleaseCapture();
                // Sends WM_SYSCOMMAND with 0xF012 (SC_MOVE plus HTCAPTION) after releasing
                // capture, so dragging the toolbar moves the borderless form.
                SendMessage(this.Handle, 0x112, 61458, 0);
			}
		}
        //生成一组菜单按钮<相当于生成工具条>

		public Panel MkGroup(XmlElement grp)
		{
			Panel pan=new Panel();
			// Every column is 80 pixels wide, and DockStyle.Left stacks the columns side by side.
			pan.Width=80;

			pan.Dock=DockStyle.Left;
			UpGroup(grp,pan);

			return pan;
		}
        //跟新一组菜单按钮
		public void UpGroup(XmlElement grp,Panel pan)
		{

			ToolStrip _tool=new ToolStrip();
			// The tag stores the group element so that a header click can find the parent group.
			_tool.Tag=grp;
			_tool.BackColor=SystemColors.Control;
			_tool.GripStyle=ToolStripGripStyle.Hidden;
			_tool.LayoutStyle=ToolStripLayoutStyle.VerticalStackWithOverflow;

			ToolStripButton _grpbut=new ToolStripButton();
			_grpbut.BackColor= Color.Thistle;
			_grpbut.Font= new Font("Tahoma", 7.8F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			_grpbut.ForeColor= Color.Blue;
			_grpbut.ImageAlign= ContentAlignment.MiddleLeft;
			_grpbut.Text= grp.GetAttribute("标签");
			_tool.Items.Add(_grpbut);

			foreach (XmlElement node in grp.SelectNodes("*"))
			{
				// Items with 可见 set to "否", or with an empty 标签, are left out.
				if (node.GetAttribute("可见")!="否"&&node.GetAttribute("标签")!="")
				{
					_tool.Items.Add(MkItem(node));
				}
			}
			_grpbut.Click+=new EventHandler(groupButton_Click);

			// The column's old toolbar is disposed with its header font and item images, so no
			// handle is left behind and no icon file stays locked.
			ToolStrip _old=pan.Controls.Count>0?(ToolStrip)pan.Controls[0]:null;
			pan.Controls.Clear();
			pan.Controls.Add(_tool);
			if (_old!=null)
			{
				List<IDisposable> _res=new List<IDisposable>();
				// Items[0] is the header button, whose font was created in this method.
				_res.Add(_old.Items[0].Font);
				foreach (ToolStripItem _it in _old.Items) if (_it.Image!=null) _res.Add(_it.Image);
				_old.Dispose();
				foreach (IDisposable _r in _res) _r.Dispose();
			}
		}
        //生成菜单按钮
		public ToolStripItem MkItem(XmlElement it)
		{
			ToolStripButton item= new ToolStripButton();							
			item.Tag = it;
			item.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			string label= it.GetAttribute("标签");
			if (it.Name =="群组") item.ForeColor= Color.Blue;				
			item.ToolTipText= it.GetAttribute("备注");					
			item.Text = label;				
			// The icon path is resolved under Support; if no file exists there, the built-in "non"
			// image is used.
			string st= Path.Combine(talvevexPath,"Support",it.GetAttribute("小图标"));
			if (File.Exists(st)) 
				item.Image = Image.FromFile(st) ;
			else
				item.Image= TordaVex.Properties.Resources.non;
				
			item.Click+=new EventHandler(toolStripButton_Click);
			return item;

		}

		private void buttonExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void groupButton_Click(object sender, EventArgs e)
		{
			ToolStripButton _but=sender as ToolStripButton;

			XmlElement _grp=(XmlElement)_but.Owner.Tag;
			
			// A header click does nothing on a top-level column, whose parent is fsxmGrp.
			// Otherwise it redraws the column with the parent group.
			if (fsxmGrp==_grp.ParentNode) return; 
            if (_grp.ParentNode.Name=="群组")
			{
				Panel _pan=_but.Owner.Parent as Panel;				
				UpGroup((XmlElement)_grp.ParentNode,_pan);
				UpHeight();			
			}

		}


		private void toolStripButton_Click(object sender, EventArgs e)
		{
			ToolStripButton _but=sender as ToolStripButton;

			XmlElement node=(XmlElement)_but.Tag;

            //显示下一级菜单
			if (node.Name=="群组")
			{
				Panel _pan=_but.Owner.Parent as Panel;				
				UpGroup(node,_pan);
				UpHeight();
				return;
			}

			//查找并关闭定时器
			CSharpAPIsDemo.WindowInfo acad=CSharpAPIsDemo.GetTopAcadWindow();
			if (acad.hWnd==0)
			{     
				// Stopping the timer first keeps GetCur from running while the message box is
				// open.
				timer1.Stop();
                MessageBox.Show("没有找到运行行中的AutoCAD！拜拜啦！","拜拜", MessageBoxButtons.OK, MessageBoxIcon.Information);
				this.Close();
				return;
			}

			// Collapses or slides the form away before the command is sent, as if the cursor had
			// left.
			GetCur(false);

            SetForegroundWindow(new IntPtr(acad.hWnd));
			// GetId lists indices from the clicked node upward. For example, item 2 in group 0
			// under the top group at index 1 gives "(talvevex_run '(2 0 1))\n".
			string cmd="(talvevex_run '("+GetId(node)+"))\n";
			SendCmdToAcad(acad.hWnd,cmd);
		}


		private int GetIndex(XmlNode node) //从0开始
		{
			int index=0;
			while(true)
			{
				node=node.PreviousSibling;
				if (node==null) break;
				// Only element siblings are counted, so text, comments and whitespace nodes do not
				// shift the index.
				if (node is XmlElement) index++;	//a comment is no item
			}

			return index;
		}

		private string GetId(XmlElement node) //获取路径数组
		{
			string Id=null;
            while(node.Name!="数据")
			{

				// Id starts as null, and appending to null acts like appending to an empty string.
				// The leading space is removed by Trim.
				Id+=" "+GetIndex(node).ToString();
				node=node.ParentNode as XmlElement;
			}
			return Id.Trim();

		}
	}
}
