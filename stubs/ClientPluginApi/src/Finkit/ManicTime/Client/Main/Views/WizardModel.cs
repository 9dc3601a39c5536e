using System.ComponentModel;
using System.Threading.Tasks;

// Stand-in for the client application's plug-in API: a page of one of the client's wizards.
namespace Finkit.ManicTime.Client.Main.Views
{
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public TState State { get; set; }

        public string Name { get; set; }

        public string HelpTopic { get; set; }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
