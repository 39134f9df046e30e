/*
 * Sends reminders for overdue items in a SharePoint list. Command-line arguments name the site,
 * the list and a day threshold. The program opens the site and list, queries items whose Status is
 * neither of two closed values, and mails each item's assignees when it was last modified more
 * than the threshold number of days ago. Each mail holds an HTML link to the item's display form;
 * the test flag prints the item and link instead of sending. Site or list failures set exit code 1
 * and stop the run, while assignee failures skip only that item.
 */
using System;
using System.Net.Mail;
using Microsoft.SharePoint;

namespace reminder
{
    class Program
    {
        //Основоной цикл
        static void Main(string[] args)
        {
            //Параметры по умолчанию
            string uzel = "";
            string listname = "";
            // When set, overdue items are written to the console and no mail is sent.
            Boolean testonly = false;
            // Threshold in whole days; with the default 0, any item modified at least one full day
            // ago counts as overdue.
            int days = 0;

            //Сегодняшняя дата
            DateTime today = DateTime.Now;

            //Разбор параметров
            //Формат: -u|-uzel 'Узел' -l|-list 'Лист' -d|-day 'Кол-во дней' [-t|-testonly]
            SPSite targetsite = null;
            SPList list = null;
            if (args.Length > 0)
                for (int i = 0; i < args.Length; i++)
                {
                    //Если -u то назначаем узел
                    if ((args[i] == "-u") || (args[i] == "-uzel"))
                    {
                        // A value flag given as the last argument has nothing after it and is
                        // ignored, so the default stays.
                        if (i < (args.Length - 1))
                            uzel = args[++i];
                    }
                    //Если -l то назначаем лист
                    else if ((args[i] == "-l") || (args[i] == "-list"))
                    {
                        if (i < (args.Length - 1))
                            listname = args[++i];
                    }
                    //Если -d то назначаем дни
                    else if ((args[i] == "-d") || (args[i] == "-day"))
                    {
                        // A non-numeric value makes Convert.ToInt32 throw a FormatException, which
                        // ends the run.
                        if (i < (args.Length - 1))
                            days = System.Convert.ToInt32(args[++i]);
                    }
                    //Если -t то ставим флажок тестового режима
                    else if ((args[i] == "-t") || (args[i] == "-testonly"))
                    {
                        testonly = true;
                    }
                }
            // Site and list are required; the day count and the test flag are optional.
            if ((uzel == "") || (listname == ""))
            {
                Console.WriteLine("Использование: reminder -u|-uzel 'Узел' -l|-list 'Лист' -d| -day 'Кол-во дней' [-t|-testonly]");
                Environment.ExitCode = 1;
            }
            else
            {
                //Устанавливаем соединение с сайтом
                try
                {
                    if (!(uzel.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uzel.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                        targetsite = new SPSite("http://" + uzel);
                    else
                        targetsite = new SPSite(uzel);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cannot connect to Sharepoint site '" + uzel + "' - " + ex.ToString());
                    Environment.ExitCode = 1;
                    return;
                }
                //Открываем сайт
                SPWeb web = targetsite.OpenWeb();
                //Открываем список
                try
                {
                    // The list is looked up by title, and an unknown title throws here.
                    list = web.Lists[listname];
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cannot connect to Sharepoint list '" + listname + "' - " + ex.ToString());
                    Environment.ExitCode = 1;
                    return;
                }
                //Создаем запрос где состояние не равно "Завершенные" и не равно "Отклонена"
                SPQuery query = new SPQuery();
                // This CAML filter keeps items whose Status differs from both closed choice
                // values; And requires both Neq tests to pass.
                query.Query = "<Where><And><Neq><FieldRef Name='Status' /><Value Type='Choice'>Завершенные</Value></Neq><Neq><FieldRef Name='Status' /><Value Type='Choice'>Отклонена</Value></Neq></And></Where>";
                //Получаем коллекцию записей
                SPListItemCollection coll = list.GetItems(query);
                foreach (SPListItem item in coll)
                {
                    DateTime Modif = (DateTime)item["Modified"];
                    TimeSpan elapsed = today - Modif;
                    // Days truncates the span: an item modified 2.9 days ago gives 2, so with -d 2
                    // it is not overdue, while one modified 3.1 days ago gives 3 and is overdue (3
                    // > 2).
                    int dayselapsed = elapsed.Days;
                    //Если просрочка больше чем заданное кол-во дней, то посылаем письмо
                    if (dayselapsed > days)
                    {
                        //Формируем письмо
                        MailMessage mail = new MailMessage();
                        mail.IsBodyHtml = true;
                        mail.From = new MailAddress("spsadmin@mail.example");
                        mail.Subject = "Просрочен Элемент: " + item.Name;
                        try
                        {
                            SPUserCollection users = web.SiteUsers;
                            // The field text alternates ids and names separated by ';', e.g.
                            // '5;#Ann;#7;#Bob' splits into 5, #Ann, #7, #Bob, so the loop takes
                            // every second part and strips a leading '#' to get ids 5 and 7.
                            string[] us = (item["AssignedTo"]).ToString().Split(';');
                            for (int i = 0; i < us.Length; i = i + 2)
                            {
                                if (us[i].Substring(0, 1) == "#")
                                {
                                    us[i] = us[i].Substring(1);
                                }
                                // Each id is resolved among the site's users, and that user's
                                // email is added as a recipient.
                                SPUser user = users.GetByID(System.Convert.ToInt32(us[i]));
                                mail.To.Add(new MailAddress(user.Email));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while resolving assignees skips this item and sets exit
                            // code 1; the items after it still get their mail.
                            Console.WriteLine("Cannot find AssignedTo user in item '- " + ex.ToString());
                            Environment.ExitCode = 1;
                            continue;
                        }
                        string link;
                        link = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url.ToString();
                        string link2;
                        // Spaces are escaped because the href attribute below is unquoted and
                        // would end at the first space.
                        link2 = link.Replace(" ", "%20");
                        // The link joins the web URL, the display form's relative URL and the item
                        // ID as a query parameter.
                        mail.Body = "<a href=" + web.Url.ToString() + "/" + link2 + "?ID=" + item.ID.ToString() + ">Ссылка на элемент</a>";

                        //Посылка письма
                        SmtpClient smtp = new SmtpClient("smtp.example");
                        if (testonly == true)
                        {
                            Console.WriteLine("Просрочен Элемент:ID " + item.ID + " Название: " + item.Name);
                            Console.WriteLine(web.Url.ToString() + "/" + link2 + "?ID=" + item.ID.ToString());
                        }
                        else
                        {
                            smtp.Send(mail);
                        }
                        // The client and the message are disposed for every overdue item, in test
                        // mode as well as when sending.
                        smtp.Dispose();
                        mail.Dispose();
                    }
                }
            }
        }
    }
}
