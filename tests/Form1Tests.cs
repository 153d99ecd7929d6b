/*
 * xUnit tests that drive Form1 through real window messages and check its columns, size, position
 * and what it sends to AutoCAD. Each test first calls Open, which writes the menu and one icon,
 * clears the host log and shows the form. The tests then click items, move the cursor and pump
 * messages before asserting. Columns and the title strip are found by their index in
 * form.Controls, so the tests depend on the form's control order. Dispose closes the form and
 * clears ACAD_STANDIN so the next test starts without it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TordaVex.Tests
{
	//Form1 as the program joins it: a menu file in System\ above the tests' folder, the cursor
	//moved for real and the 20 ms timer pumped; what reached AutoCAD is read from ACAD_STANDIN.
	public class Form1Tests : IDisposable
	{
		/// <summary>
		/// Two groups are labelled 飞诗, and only the later one, under 乙, is expected to show. It
		/// also holds a hidden command, a command with no label, a comment node and an icon file
		/// that is never written.
		/// </summary>
		const string Menu=@"<T><数据>
<群组 标签=""甲""><群组 标签=""飞诗""><群组 标签=""旧"" /></群组></群组>
<群组 标签=""乙""><群组 标签=""飞诗"">
	<群组 标签=""绘图"">
		<命令 标签=""直线"" 备注=""画线"" 小图标=""直线.png"" /><命令 标签=""圆"" 小图标=""无.png"" /><!-- 注释 -->
		<命令 标签=""隐"" 可见=""否"" /><命令 备注=""无标签"" />
		<群组 标签=""文字""><命令 标签=""单行"" /></群组>
	</群组>
	<群组 标签=""修改""><命令 标签=""移动"" /><命令 标签=""复制"" /></群组>
</群组></群组>
</数据></T>";
		static readonly string Root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..");
		static readonly string HostFile=Path.Combine(Path.GetTempPath(),"acad-standin.txt");
		Form1 form;

		void Open(bool acad)
		{
			Directory.CreateDirectory(Path.Combine(Root,"System"));
			Directory.CreateDirectory(Path.Combine(Root,"Support"));
			File.WriteAllText(Path.Combine(Root,"System","Talvevex.xml"),Menu);
			// A 3×3 icon, so its width of 3 in the first test shows that the file was loaded.
			using (Bitmap icon=new Bitmap(3,3)) icon.Save(Path.Combine(Root,"Support","直线.png"));
			// Removing the old log means Host() sees only what this test's form wrote.
			File.Delete(HostFile);
			// Setting null removes the variable, so Open(false) runs with no AutoCAD to talk to.
			Environment.SetEnvironmentVariable("ACAD_STANDIN",acad?HostFile:null);
			MoveTo(900,700);
			form=new Form1();
			form.StartPosition=FormStartPosition.Manual;
			form.Location=new Point(200,200);
			form.Show();
			Pump();
		}

		public void Dispose()
		{
			if (!form.IsDisposed) form.Close();
			Environment.SetEnvironmentVariable("ACAD_STANDIN",null);
		}

		static void Pump()
		{
			// Ten rounds of about 10 ms each, enough for several 20 ms ticks of the form's timer.
			for (int i=0;i<10;i++) { Application.DoEvents(); Thread.Sleep(10); }
		}

		static void MoveTo(int x,int y)
		{
			Cursor.Position=new Point(x,y);
			Pump();
		}

		/// <summary>
		/// Aims one pixel below the top edge, with the edge clamped to 0. This still lands on the
		/// title strip after the form has been pushed above the screen.
		/// </summary>
		void Enter() { MoveTo(form.Left+form.Width/2,Math.Max(form.Top,0)+1); }
		void Leave() { MoveTo(900,700); }

		ToolStrip Title { get { return (ToolStrip)form.Controls[1]; } }

		ToolStrip[] Columns()
		{
			// Each child of the column panel wraps one ToolStrip. Ordering by Left gives the
			// columns left to right.
			return form.Controls[0].Controls.Cast<Control>().OrderBy(c=>c.Left).Select(c=>(ToolStrip)c.Controls[0]).ToArray();
		}

		static string[] Texts(ToolStrip strip)
		{
			return strip.Items.Cast<ToolStripItem>().Select(i=>i.Text).ToArray();
		}

		static string Host()
		{
			return File.Exists(HostFile)?File.ReadAllText(HostFile):"";
		}

		/// <summary>
		/// Matches the log's lowercase hex handles, such as 0xacad.
		/// </summary>
		static string Hex(IntPtr handle) { return "0x"+handle.ToInt64().ToString("x"); }

		[Fact]
		public void MenuShowsTheLastFeishiGroupAsColumns()
		{
			Open(false);
			Assert.Equal("飞诗——悬浮窗体测试版",form.Text);
			Assert.Equal(new[]{"绘图","修改"},Columns().Select(c=>c.Items[0].Text));	//not the earlier 飞诗 under 甲
			ToolStrip draw=Columns()[0];
			// The hidden 隐 and the unlabelled command are left out. The nested group 文字 appears as
			// a blue item.
			Assert.Equal(new[]{"绘图","直线","圆","文字"},Texts(draw));
			Assert.Equal(Color.Blue,draw.Items[3].ForeColor);
			Assert.NotEqual(Color.Blue,draw.Items[1].ForeColor);
			Assert.Equal("画线",draw.Items[1].ToolTipText);
			Assert.Equal(3,draw.Items[1].Image.Width);
			// 无.png does not exist, so the item gets a 16-pixel-wide image instead.
			Assert.Equal(16,draw.Items[2].Image.Width);
			Assert.True(((ToolStripMenuItem)((ToolStripDropDownButton)Title.Items[2]).DropDownItems[1]).Checked);
		}

		[Fact]
		public void SubGroupOpensInItsColumnAndItsHeaderGoesBackUp()
		{
			Open(false);
			int height=form.Height;
			Columns()[0].Items[3].PerformClick();
			Assert.Equal(new[]{"文字","单行"},Texts(Columns()[0]));
			// After 文字 opens, column 0 has two items and 修改 has three, so 修改 decides the height.
			Assert.Equal(form.Controls[0].Top+Columns().Max(c=>c.Height),form.Height);	//the tallest column sets the height
			Assert.True(form.Height<height);
			Columns()[0].Items[0].PerformClick();
			Assert.Equal("绘图",Columns()[0].Items[0].Text);
			Assert.Equal(height,form.Height);
			// A header at the top level has nothing above it, so clicking it changes nothing.
			Columns()[0].Items[0].PerformClick();
			Assert.Equal("绘图",Columns()[0].Items[0].Text);
		}

		[Fact]
		public void ItemClickSendsItsIndexPathToAutoCad()
		{
			Open(true);
			Columns()[0].Items[3].PerformClick();
			Columns()[0].Items[1].PerformClick();
			string cmd="(talvevex_run '(0 4 0 0 1))\n";
			Assert.Contains("WM_COPYDATA "+(cmd.Length+1)+" "+cmd+"SetForegroundWindow 0xacad\n",Host());
		}

		[Fact]
		public void ItemClickWithoutAutoCadSaysSoAndCloses()
		{
			Open(false);
			string caption=null;
			// The click blocks inside a modal message box. This timer finds that second open form,
			// records its caption and closes it so PerformClick can return.
			System.Windows.Forms.Timer answer=new System.Windows.Forms.Timer();
			answer.Interval=50;
			answer.Tick+=delegate
			{
				Form box=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f!=form);
				if (box==null) return;
				answer.Stop();
				caption=box.Text;
				box.Close();
			};
			answer.Start();
			Columns()[1].Items[1].PerformClick();
			Assert.Equal("拜拜",caption);
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void HideModesCollapseOrHideAtTheEdgeAndComeBack()
		{
			Open(false);
			ToolStripItemCollection modes=((ToolStripDropDownButton)Title.Items[2]).DropDownItems;
			// Each click must leave only its own mode checked. The loop ends on the last mode.
			foreach (ToolStripMenuItem mode in modes)
			{
				mode.PerformClick();
				Assert.Equal(new[]{mode},modes.Cast<ToolStripMenuItem>().Where(m=>m.Checked));
			}
			Size full=form.Size;	//Auto, the last one
			Enter(); Leave();
			// In this mode, leaving shrinks the form to the title strip, and entering restores the
			// full size.
			Assert.Equal(Title.Height,form.Height);
			Enter();
			Assert.Equal(full,form.Size);

			modes[1].PerformClick();
			Leave();
			form.Location=new Point(200,0);
			Enter(); Leave();
			// At the top edge the form slides up until 2 pixels stay on screen.
			Assert.Equal(2-form.Height,form.Top);
			MoveTo(210,0);
			// Touching y=0 brings back only part of the strip. With a title height of 24, for
			// example, Top becomes -20.
			Assert.Equal(-(int)(Title.Height/1.2),form.Top);
			Leave();
			form.Location=new Point(0,200);
			Enter(); Leave();
			Assert.Equal(2-form.Width,form.Left);
			MoveTo(0,210);
			Assert.Equal(-1,form.Left);

			modes[0].PerformClick();
			Leave();
			form.Location=new Point(0,0);
			Enter(); Leave();
			// Mode 0 leaves the form where it is, even at the corner.
			Assert.Equal(new Point(0,0),form.Location);
		}

		[Fact]
		public void EnteringTakesTheFocusAndLeavingGivesItBackToAutoCad()
		{
			Open(true);
			Enter(); Leave();
			Assert.Equal("SetForegroundWindow "+Hex(form.Handle)+"\nSetForegroundWindow 0xacad\n",Host());
		}

		[Fact]
		public void LeftButtonMoveOnTheTitleStripDragsTheForm()
		{
			Open(true);
			// OnMouseMove is protected, so reflection calls it with the left button held at (5,5).
			typeof(Control).GetMethod("OnMouseMove",BindingFlags.NonPublic|BindingFlags.Instance)
				.Invoke(Title,new object[]{new MouseEventArgs(MouseButtons.Left,0,5,5,0)});
			// 0x112 is WM_SYSCOMMAND, and 0xf012 asks the system to move the window as if its
			// caption were dragged.
			Assert.StartsWith("SendMessage "+Hex(form.Handle)+" 0x112 0xf012\n",Host());
		}

		[Fact]
		public void ExitButtonClosesTheForm()
		{
			Open(false);
			Title.Items[0].PerformClick();
			Assert.True(form.IsDisposed);
		}
	}
}
