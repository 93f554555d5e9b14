using Prog_9022РТ018.ViewModel;

namespace Prog_9022РТ018
{
    /// <summary>
    /// Окна, диалоги и выбор файлов
    /// </summary>
    public interface IWindowService
    {
        void ShowWindow(BaseVM viewModel);
        void ShowDialog(progressVM viewModel);
        void ShowDialog(confirmationVM viewModel);
        bool SaveDialog(ref int filter, ref string path);
        bool OpenDialog(ref int filter, ref string path);
    }

    /// <summary>
    /// Получатель событий подключения и отключения USB-устройств
    /// </summary>
    public interface IUsbListener
    {
        void onUsbDeviceChanged();
    }
}
