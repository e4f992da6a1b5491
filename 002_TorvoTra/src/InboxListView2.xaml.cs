/*
 * Code-behind for a WPF inbox list control that sends close and open-message clicks to the
 * presenter held in its DataContext.
 */
using norrefen.Presenters;
using norrefen.Model;
using System.Windows;
using System.Windows.Controls;
namespace norrefen
{
	public partial class InboxListView2 : UserControl
	{
		public InboxListView2()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Cast on each read, so it gives null when the DataContext is not an InboxListPresenter.
		/// </summary>
		public InboxListPresenter Presenter{get{ return this.DataContext as InboxListPresenter;}}



		private void Close_Click(object sender, RoutedEventArgs e){
			Presenter.CloseList();
				
		}
		private void OpenInboxMessage_Click(object sender, RoutedEventArgs e){
			// OriginalSource is the element that raised the event; only Button sources are
			// handled, passing their DataContext as MessageMeta.
			var obj = e.OriginalSource as Button;
			if(obj!=null){
				Presenter.OpenMessageHeader(obj.DataContext as MessageMeta);
			}
		}

		private void OpenListItem(object sender, RoutedEventArgs e){
			var obj = e.OriginalSource as Button;
			if(obj!=null){
				Presenter.OpenMessageHeader(obj.DataContext as MessageMeta);
			}
		}

	}
}
