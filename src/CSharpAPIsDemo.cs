/*
 * Finds the first top-level window, in the order EnumWindows reports them, whose title contains
 * "AutoCAD". It returns that window's handle in a WindowInfo. A callback reads each title and
 * stops the enumeration at the first match.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TordaVex
{
	public class CSharpAPIsDemo
	{
		private delegate bool EnumWindowsProc(int hWnd, int lParam);

		[DllImport("user32")]
		private static extern int EnumWindows(EnumWindowsProc lpEnumFunc, int lParam);

		[DllImport("user32")]
		private static extern int GetWindowText(int hWnd, StringBuilder lpString, int nMaxCount);

		public struct WindowInfo
		{
			public int hWnd;	//没有找到时为0
		}

		//按Z序找出最前面的AutoCAD窗口
		public static WindowInfo GetTopAcadWindow()
		{
			WindowInfo info=new WindowInfo();
			// The anonymous method captures the local info, so the handle it assigns is what gets
			// returned after EnumWindows finishes.
			EnumWindows(delegate(int hWnd, int lParam)
			{
				StringBuilder title=new StringBuilder(256);
				// Titles longer than 255 characters are cut off, so a match beyond that point is
				// missed.
				GetWindowText(hWnd,title,title.Capacity);
				if (title.ToString().IndexOf("AutoCAD")<0) return true;
				info.hWnd=hWnd;
				return false;	//找到了，停止枚举
			},0);
			return info;
		}
	}
}
