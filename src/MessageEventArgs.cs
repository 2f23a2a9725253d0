using System;

namespace TELVEVIO.InfoPlatform.Services.TaskManager
{
   /// <summary>
   /// The question a task asks through ResponseRequired: its text, its icon and the buttons that
   /// may answer it.
   /// </summary>
   public class MessageEventArgs : EventArgs
   {
      public MessageEventArgs( string message, MessageIcon icon, params MessageButton[] buttons )
      {
         Message = message;
         Icon = icon;
         Buttons = buttons;
      }

      public string Message { get; }
      public MessageIcon Icon { get; }
      public MessageButton[] Buttons { get; }
   }
}
